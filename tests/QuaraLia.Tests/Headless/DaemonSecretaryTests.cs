using System.Text.Json;

namespace QuaraLia.Tests.Headless;

/// <summary>The daemon with host.json's secretaryObservationEnabled: a finished chat turn reaches the secretary.</summary>
public sealed class DaemonSecretaryTests
{
    [Fact]
    public async Task ObservationEnabled_AFinishedChatTurn_AdvancesTheSecretaryCursor()
    {
        if (OperatingSystem.IsWindows()) return;
        var cliDir = Directory.CreateTempSubdirectory("quaralia-fake-claude-").FullName;
        try
        {
            // A stand-in `claude`: answers one turn with a short stream.
            var script = DaemonProcess.WriteFakeClaude(cliDir, """
                read line
                echo '{"type":"system","subtype":"init","session_id":"fake-1","model":"m","tools":[]}'
                echo '{"type":"assistant","message":{"content":[{"type":"text","text":"pong"}]}}'
                echo '{"type":"result","is_error":false,"result":"pong","session_id":"fake-1","usage":{"input_tokens":1,"output_tokens":1}}'
                """);

            using var daemon = new DaemonProcess(
                $",\"secretaryObservationEnabled\":true,\"claudeExePath\":{JsonSerializer.Serialize(script)}");
            using var socket = await daemon.ConnectAsync();
            await DaemonProcess.CallAsync(socket, "machine.authenticate", new { token = daemon.Token });

            var chatId = Guid.NewGuid().ToString();
            var session = await DaemonProcess.CallAsync(socket, "chat.newSession", new { workingDirectory = cliDir, chatId });
            var sessionId = session.GetProperty("data").GetProperty("sessionId").GetString();
            var sent = await DaemonProcess.CallAsync(socket, "chat.send", new { sessionId, text = "ping" });
            Assert.True(sent.GetProperty("ok").GetBoolean(), sent.ToString());

            var cursors = Path.Combine(daemon.Root, "config", "QuaraLia", "secretary", "cursors.json");
            for (var i = 0; i < 100 && !(File.Exists(cursors) && File.ReadAllText(cursors).Contains(chatId)); i++)
                await Task.Delay(200);
            Assert.Contains(chatId, File.Exists(cursors) ? File.ReadAllText(cursors) : daemon.Output);
        }
        finally
        {
            Directory.Delete(cliDir, true);
        }
    }
}
