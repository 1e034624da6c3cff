using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcChat;

// Tests that write a stand-in CLI script and run it at once. A process forked elsewhere in the run can still
// hold the script open for writing, and the start then fails with "Text file busy"; so these run alone.
[CollectionDefinition("FakeCliScripts", DisableParallelization = true)]
public sealed class FakeCliScriptsCollection { }

[Collection("FakeCliScripts")]
public class ClaudeCliServiceTests
{
    [Fact]
    public void BuildArguments_ResumesSessionWithModelPromptAndDisallowedTools()
    {
        var cli = new ClaudeCliService
        {
            ModelOverride = "sonnet",
            SystemPrompt = "be brief",
            DisabledToolPatterns = new List<string> { "WebFetch", "mcp__x__*" },
        };
        cli.RestoreSession("sid-1");

        var args = cli.BuildArguments();

        Assert.Equal(new[] { "-p", "--input-format", "stream-json", "--output-format", "stream-json", "--verbose",
            "--include-partial-messages", "--permission-prompt-tool", "stdio", "--model", "sonnet", "--resume", "sid-1",
            "--append-system-prompt", "be brief", "--disallowedTools", "WebFetch,mcp__x__*" }, args);
    }

    [Fact]
    public void BuildArguments_ReplacedPromptAndSkippedPermissions_FreshSession()
    {
        var cli = new ClaudeCliService { SystemPrompt = "only this", AppendSystemPrompt = false, DangerouslySkipPermissions = true };

        var args = cli.BuildArguments();

        Assert.Contains("--dangerously-skip-permissions", args);
        Assert.DoesNotContain("--permission-prompt-tool", args);
        Assert.DoesNotContain("--resume", args);
        Assert.Equal("only this", args[args.IndexOf("--system-prompt") + 1]);
    }

    [Fact]
    public void ProcessLine_StreamBecomesEvents()
    {
        var cli = new ClaudeCliService { WorkingDirectory = Path.GetTempPath() };
        var seen = new List<string>();
        ResultData? result = null;
        cli.OnSessionStarted += (sid, model, tools) => seen.Add($"session {sid} {model} {string.Join('/', tools)}");
        cli.OnMessageStarted += (m, i, cr, cc) => seen.Add($"message {m} {i} {cr} {cc}");
        cli.OnTextBlockStart += () => seen.Add("block");
        cli.OnTextDelta += t => seen.Add("text " + t);
        cli.OnThinkingDelta += t => seen.Add("thinking " + t);
        cli.OnToolUseStarted += (n, id, input) => seen.Add($"tool {n} {id} {input}");
        cli.OnToolResult += (n, id, c) => seen.Add($"result {n} {id} {c}");
        cli.OnApiRetry += (a, mx, s, d, e) => seen.Add($"retry {a}/{mx} {s} {d} {e}");
        cli.OnCompleted += r => result = r;

        foreach (var line in new[]
        {
            """{"type":"system","subtype":"init","session_id":"s-9","model":"claude-sonnet","tools":["Read","Bash"]}""",
            """{"type":"stream_event","event":{"type":"message_start","message":{"model":"claude-sonnet","usage":{"input_tokens":12,"cache_read_input_tokens":100,"cache_creation_input_tokens":7}}}}""",
            """{"type":"stream_event","event":{"type":"content_block_delta","index":0,"delta":{"type":"thinking_delta","thinking":"hm"}}}""",
            """{"type":"stream_event","event":{"type":"content_block_start","index":1,"content_block":{"type":"text","text":""}}}""",
            """{"type":"stream_event","event":{"type":"content_block_delta","index":1,"delta":{"type":"text_delta","text":"Hi"}}}""",
            """{"type":"assistant","message":{"content":[{"type":"text","text":"Hi"},{"type":"tool_use","id":"tu1","name":"Bash","input":{"command":"ls"}}]}}""",
            """{"type":"user","message":{"content":[{"type":"tool_result","tool_use_id":"tu1","content":[{"type":"text","text":"a.txt"}]}]}}""",
            """{"type":"system","subtype":"api_retry","attempt":1,"max_retries":5,"error_status":529,"retry_delay_ms":500,"error":"overloaded"}""",
            """{"type":"stream_event","event":{"type":"message_delta","usage":{"output_tokens":3}}}""",
            "not json",
            """{"type":"result","subtype":"success","is_error":false,"result":"Hi","session_id":"s-9","usage":{"input_tokens":40,"output_tokens":9,"cache_read_input_tokens":100,"cache_creation_input_tokens":7},"modelUsage":{"claude-sonnet":{"contextWindow":200000}}}""",
        })
            cli.ProcessLine(line);

        Assert.Equal(new[]
        {
            "session s-9 claude-sonnet Read/Bash",
            "message claude-sonnet 12 100 7",
            "thinking hm",
            "block",
            "text Hi",
            "tool Bash tu1 {\"command\":\"ls\"}",
            "result Bash tu1 a.txt",
            "retry 1/5 529 500 overloaded",
        }, seen);
        Assert.Equal("s-9", cli.SessionId);
        Assert.NotNull(result);
        Assert.Equal(("s-9", 40, 9, 200000, 12, 3, "Hi", false),
            (result!.SessionId, result.InputTokens, result.OutputTokens, result.ContextWindow, result.LastCallInputTokens,
             result.LastCallOutputTokens, result.ResultText, result.IsError));
    }

    [Fact]
    public void ProcessLine_WithoutPartialMessages_TextComesFromTheAssistantMessage()
    {
        var cli = new ClaudeCliService();
        var text = new List<string>();
        cli.OnTextDelta += text.Add;

        cli.ProcessLine("""{"type":"assistant","message":{"content":[{"type":"text","text":"whole answer"}]}}""");

        Assert.Equal(new[] { "whole answer" }, text);
    }

    [Fact]
    public void ErrorResult_RaisesAuthenticationOrRateLimit()
    {
        var cli = new ClaudeCliService();
        int auth = 0, rate = 0;
        cli.OnAuthenticationError += () => auth++;
        cli.OnRateLimitDetected += () => rate++;

        cli.ProcessLine("""{"type":"result","is_error":true,"result":"Invalid API key · Please run /login"}""");
        cli.ProcessLine("""{"type":"result","is_error":true,"result":"Claude usage limit reached"}""");

        Assert.Equal((1, 1), (auth, rate));
    }

    [Fact]
    public void FileEditTool_RaisesFileChangedOnlyWhenTheFileChanged()
    {
        var dir = Directory.CreateTempSubdirectory("svcchat-snap-").FullName;
        try
        {
            File.WriteAllText(Path.Combine(dir, "a.txt"), "one");
            var cli = new ClaudeCliService { WorkingDirectory = dir };
            var changed = new List<string>();
            cli.OnFileChanged += changed.Add;

            cli.ProcessLine("""{"type":"assistant","message":{"content":[{"type":"tool_use","id":"e1","name":"Edit","input":{"file_path":"a.txt"}},{"type":"tool_use","id":"e2","name":"Write","input":{"file_path":"b.txt"}}]}}""");
            File.WriteAllText(Path.Combine(dir, "a.txt"), "two");
            cli.ProcessLine("""{"type":"user","message":{"content":[{"type":"tool_result","tool_use_id":"e1","content":"ok"},{"type":"tool_result","tool_use_id":"e2","content":"failed"}]}}""");

            Assert.Equal(new[] { Path.Combine(dir, "a.txt") }, changed);
            Assert.NotNull(cli.GetFileSnapshot(Path.Combine(dir, "a.txt")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Theory]
    [InlineData("allow", null, "{\"type\":\"control_response\",\"response\":{\"subtype\":\"success\",\"request_id\":\"r1\",\"response\":{\"behavior\":\"allow\",\"updatedInput\":{\"command\":\"ls\"},\"toolUseID\":\"tu1\"}}}")]
    [InlineData("allow", "{\"command\":\"pwd\"}", "{\"type\":\"control_response\",\"response\":{\"subtype\":\"success\",\"request_id\":\"r1\",\"response\":{\"behavior\":\"allow\",\"updatedInput\":{\"command\":\"pwd\"},\"toolUseID\":\"tu1\"}}}")]
    [InlineData("deny", null, "{\"type\":\"control_response\",\"response\":{\"subtype\":\"success\",\"request_id\":\"r1\",\"response\":{\"behavior\":\"deny\",\"message\":\"no\",\"toolUseID\":\"tu1\"}}}")]
    public void BuildControlResponse_AnswersTheRequest(string behavior, string? updated, string expected)
    {
        var original = JsonDocument.Parse("{\"command\":\"ls\"}").RootElement;

        var json = ClaudeCliService.BuildControlResponse("r1", behavior, updated, "tu1", "no", original);

        Assert.Equal(expected, json);
    }

    [Theory]
    [InlineData("API Error: 404 {\"type\":\"error\",\"error\":{\"type\":\"not_found_error\",\"message\":\"model: claude-x\"}}", ClaudeCliService.ModelHealth.Dead)]
    [InlineData("There's an issue with the selected model (claude-x). It may not exist or you may not have access to it.", ClaudeCliService.ModelHealth.Dead)]
    [InlineData("API Error: 529 Overloaded", ClaudeCliService.ModelHealth.Ambiguous)]
    [InlineData("Claude usage limit reached", ClaudeCliService.ModelHealth.Ambiguous)]
    public void ProbeFailure_IsDeadOnlyWhenTheModelIsRefused(string stderr, ClaudeCliService.ModelHealth expected) =>
        Assert.Equal(expected, ClaudeCliService.ClassifyProbeFailure(new ClaudeCliExitException(1, stderr, "")));

    [Theory]
    [InlineData("API Error: 401 {\"type\":\"error\",\"error\":{\"type\":\"authentication_error\"}}", true)]
    [InlineData("OAuth token has expired. Please obtain a new token", true)]
    [InlineData("error: 429 too many requests", false)]
    [InlineData("", false)]
    public void IsAuthenticationError(string text, bool expected) =>
        Assert.Equal(expected, ClaudeCliService.IsAuthenticationError(text));

    [Fact]
    public async Task SendMessage_DrivesTheCliOverStdinAndStdout()
    {
        if (OperatingSystem.IsWindows()) return;
        var dir = Directory.CreateTempSubdirectory("svcchat-cli-").FullName;
        try
        {
            // A stand-in `claude`: records its arguments and stdin line, then answers with a short stream.
            var script = Path.Combine(dir, "claude");
            File.WriteAllText(script, """
                #!/bin/sh
                echo "$@" > "$(dirname "$0")/args.txt"
                read line
                echo "$line" > "$(dirname "$0")/stdin.txt"
                echo '{"type":"system","subtype":"init","session_id":"fake-1","model":"m","tools":[]}'
                echo '{"type":"assistant","message":{"content":[{"type":"text","text":"pong"}]}}'
                echo '{"type":"result","is_error":false,"result":"pong","session_id":"fake-1","usage":{"input_tokens":1,"output_tokens":1}}'
                """.Replace("\r\n", "\n"));
            File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var cli = new ClaudeCliService { ClaudeExePath = script, WorkingDirectory = dir, ModelOverride = "haiku" };
            var done = new TaskCompletionSource<ResultData>(TaskCreationOptions.RunContinuationsAsynchronously);
            var text = new List<string>();
            cli.OnTextDelta += t => { lock (text) text.Add(t); };
            cli.OnCompleted += r => done.TrySetResult(r);
            cli.OnError += e => done.TrySetException(new Exception(e));

            Assert.True(cli.SendMessage("ping"));
            var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
            cli.StopSession();

            Assert.Equal("pong", result.ResultText);
            Assert.Equal(new[] { "pong" }, text);
            Assert.Equal("fake-1", cli.SessionId);
            Assert.Contains("--model haiku", File.ReadAllText(Path.Combine(dir, "args.txt")));
            var sent = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "stdin.txt"))).RootElement;
            Assert.Equal("user", sent.GetProperty("type").GetString());
            Assert.Equal("ping", sent.GetProperty("message").GetProperty("content")[0].GetProperty("text").GetString());
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }
}
