using System.Text.Json;

namespace QuaraLia.Tests.Headless;

/// <summary>The daemon with host.json's secretaryObservationEnabled: a finished chat turn reaches the secretary.</summary>
public sealed class DaemonSecretaryTests
{
    [Fact]
    public async Task ObservationEnabled_AFinishedChatTurn_AdvancesTheSecretaryCursor_AndABacklogFindingBecomesAProposal()
    {
        if (OperatingSystem.IsWindows()) return;
        var cliDir = Directory.CreateTempSubdirectory("quaralia-fake-claude-").FullName;
        try
        {
            // A stand-in `claude`: answers one turn with a short stream; as the secretary's one-shot
            // classifier it finds one backlog item.
            var script = DaemonProcess.WriteFakeClaude(cliDir, """
                case "$*" in *"--output-format json"*)
                  echo '[{"type":"backlog","debtText":"Add a CSV export of the report","confidence":0.9}]'
                  exit 0;;
                esac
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
            var sent = await DaemonProcess.CallAsync(socket, "chat.send", new { sessionId, text = "ping, and escalate the CSV export later" });
            Assert.True(sent.GetProperty("ok").GetBoolean(), sent.ToString());

            var cursors = Path.Combine(daemon.Root, "config", "QuaraLia", "secretary", "cursors.json");
            for (var i = 0; i < 100 && !(File.Exists(cursors) && File.ReadAllText(cursors).Contains(chatId)); i++)
                await Task.Delay(200);
            Assert.Contains(chatId, File.Exists(cursors) ? File.ReadAllText(cursors) : daemon.Output);

            List<JsonElement> proposals = [];
            for (var i = 0; i < 100 && proposals.Count == 0; i++)
            {
                await Task.Delay(200);
                proposals = (await DaemonProcess.CallAsync(socket, "team.listTasks", new { projectPath = cliDir }))
                    .GetProperty("data").GetProperty("features").EnumerateArray().Where(f => f.GetProperty("needsTriage").GetBoolean()).ToList();
            }
            Assert.Equal("Add a CSV export of the report", Assert.Single(proposals).GetProperty("rawIdea").GetString());
        }
        finally
        {
            Directory.Delete(cliDir, true);
        }
    }
}
