using System.Net;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcPipeSsh;

/// <summary>
/// Commands go through the pipe server's own command table (DispatchLocalCommandAsync, the path a
/// connection and mesh_call take) and the replies are read back as the client sees them.
/// </summary>
public sealed class PipeApiServerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("pipe-api-").FullName;
    private readonly PipeApiServer _server = new(isWindows: () => false);

    public void Dispose()
    {
        _server.Dispose();
        try { Directory.Delete(_dir, recursive: true); } catch (IOException) { }
    }

    private string Sub(string name) => Directory.CreateDirectory(Path.Combine(_dir, name)).FullName;

    private async Task<JsonElement> Call(string command, object? args = null)
    {
        var p = JsonSerializer.SerializeToElement(args ?? new { });
        var data = await _server.DispatchLocalCommandAsync(command, p);
        return JsonSerializer.SerializeToElement(data);
    }

    [Fact]
    public async Task Ping_AnswersInTheSuccessEnvelope()
    {
        var data = await _server.DispatchLocalCommandAsync("ping", null);
        using var reply = JsonDocument.Parse(_server.BuildSuccessEnvelope(data));

        Assert.True(reply.RootElement.GetProperty("success").GetBoolean());
        Assert.True(reply.RootElement.GetProperty("data").TryGetProperty("uptime", out _));
    }

    [Fact]
    public async Task UnknownCommand_IsRefused()
    {
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _server.DispatchLocalCommandAsync("no.such", null));
        Assert.Contains("no.such", ex.Message);
    }

    [Theory]
    [InlineData("ideas.read", "id is required")]
    [InlineData("alias.resolve", "alias is required")]
    [InlineData("notes.add", "projectPath")]
    public async Task MissingParameter_IsAnArgumentError(string command, string message)
    {
        _server.SetNotepadStore(new NotepadFileStore(Sub("notes")));
        _server.SetAliasRegistry(new AliasRegistryService { PersistPathOverride = Path.Combine(_dir, "aliases.json") });
        _server.SetTeamNotes(new TeamNotesService(Sub("team-notes")));

        var ex = await Assert.ThrowsAsync<ArgumentException>(() => Call(command));
        Assert.Contains(message, ex.Message);
    }

    [Fact]
    public async Task Ideas_AddListReadRenameDelete()
    {
        _server.SetNotepadStore(new NotepadFileStore(Sub("notes")));

        var id = (await Call("ideas.add", new { body = "Cache the index\nso search is fast" })).GetProperty("id").GetString()!;
        Assert.Equal("Cache the index", id);
        var list = await Call("ideas.list");
        Assert.True(list[0].GetProperty("unread").GetBoolean());
        Assert.Equal("Cache the index so search is fast", list[0].GetProperty("preview").GetString());

        var renamed = (await Call("ideas.update", new { id, title = "Index cache", body = "changed" })).GetProperty("id").GetString();
        Assert.Equal("Index cache", renamed);
        Assert.Equal("changed", (await Call("ideas.read", new { id = renamed })).GetProperty("body").GetString());

        await Call("ideas.delete", new { id = renamed });
        Assert.Equal(0, (await Call("ideas.list")).GetArrayLength());
        await Assert.ThrowsAsync<ArgumentException>(() => Call("ideas.read", new { id = renamed }));
    }

    [Fact]
    public async Task Team_AddBacklogTaskParksItUnplannedWhenNoPlannerIsWired()
    {
        _server.SetUiDispatcher(new ImmediateUiDispatcher());
        _server.SetBacklog(new BacklogService(Sub("team")));
        var project = Sub("project");

        var added = await Call("team.addBacklogTask", new { projectPath = project, rawIdea = "Add a dark mode toggle", createdByChatId = Guid.NewGuid().ToString() });
        var tasks = await Call("team.listTasks", new { projectPath = project });

        Assert.False(added.GetProperty("planningStarted").GetBoolean());
        Assert.False(added.GetProperty("willAutoStart").GetBoolean());
        Assert.StartsWith("Planned and parked in backlog", added.GetProperty("nextStep").GetString());
        Assert.Equal(added.GetProperty("id").GetString(), Assert.Single(tasks.EnumerateArray().ToList()).GetProperty("id").GetString());
    }

    [Fact]
    public async Task Orchestrator_ReportsARunningWorkerUnderItsFolderAndFeature()
    {
        _server.SetUiDispatcher(new ImmediateUiDispatcher());
        using var backlog = new BacklogService(Sub("team"));
        backlog.Load();
        _server.SetBacklog(backlog);
        var project = Sub("project");
        var id = SvcTeam.TeamOrchestratorTests.QueuedPhase(backlog, project);
        using var release = new ManualResetEventSlim();
        using var orchestrator = new TeamOrchestratorService(backlog, new GitService())
        {
            CliBackendFactory = (_, _, _, _) => new SvcTeam.TeamOrchestratorTests.ScriptedBackend(_ => { release.Wait(); return "done"; }),
        };
        _server.RegisterOrchestrator(orchestrator);
        try
        {
            orchestrator.StartOrResumeProject(project);
            var until = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < until && !orchestrator.HasActiveSession) Thread.Sleep(20);

            var row = (await Call("orchestrator.getActiveSession")).GetProperty("activeSessions").EnumerateArray()
                .Single(r => r.GetProperty("isSessionRunning").GetBoolean());
            var project0 = (await Call("team.status")).GetProperty("projects").EnumerateArray()
                .Single(r => r.GetProperty("isRunning").GetBoolean());

            Assert.Equal((id, project), (row.GetProperty("currentFeatureId").GetString(), row.GetProperty("projectPath").GetString()));
            Assert.Equal((id, "CSV export", project), (project0.GetProperty("currentTaskId").GetString(),
                project0.GetProperty("currentTaskTitle").GetString(), project0.GetProperty("projectPath").GetString()));
        }
        finally
        {
            // The worker stops after the held turn, before the temp folder goes.
            orchestrator.StopProject(project);
            release.Set();
            for (var until = DateTime.UtcNow.AddSeconds(15); DateTime.UtcNow < until && orchestrator.HasActiveSession;) Thread.Sleep(20);
        }
    }

    [Fact]
    public async Task OrchestratorProjectStatus_AnswersForAProjectNoWorkerHolds()
    {
        _server.SetUiDispatcher(new ImmediateUiDispatcher());
        using var backlog = new BacklogService(Sub("team"));
        using var orchestrator = new TeamOrchestratorService(backlog, new GitService());
        _server.RegisterOrchestrator(orchestrator);

        var status = await Call("orchestrator.projectStatus", new { projectPath = Sub("project") });

        Assert.Equal(JsonValueKind.Null, status.GetProperty("projectFreeze").ValueKind);
    }

    [Fact]
    public async Task StatsByMachine_WithoutParamsCoversTheWholeWindow()
    {
        using var stats = new TokenUsageStatsService(Sub("stats"));
        _server.SetTokenUsageStats(stats);

        var data = JsonSerializer.SerializeToElement(await _server.DispatchLocalCommandAsync("stats.byMachine", null));

        Assert.Equal(JsonValueKind.Array, data.GetProperty("summaries").ValueKind);
    }

    [Fact]
    public async Task ContextSearch_ReportsTheUserAssistantIndexThatContextReadTakes()
    {
        var chatId = Guid.NewGuid().ToString();
        _server.SetContextReadSessionLookup(_ => new ContextSessionSnapshot(
            [new ContextMessageSnapshot(MessageRole.System, "preamble", false), new ContextMessageSnapshot(MessageRole.User, "deploy it", false),
             new ContextMessageSnapshot(MessageRole.Assistant, "staging deploy done", false)], null!, 0, null!, chatId));

        var hit = (await Call("context.search", new { chatId, query = "staging" })).GetProperty("results")[0];
        var read = await Call("context.read", new { chatId, uaIndex = hit.GetProperty("uaIndex").GetInt32() });

        Assert.Equal("staging deploy done", read.GetProperty("text").GetString());
    }

    [Fact]
    public async Task SshList_AnswersOnDefaultSettings()
    {
        _server.SetSettings(new SettingsService(Sub("settings")), new AppSettings());

        var list = await Call("ssh.list");

        Assert.Equal(0, list.GetProperty("legacyServers").GetArrayLength());
    }

    [Fact]
    public async Task Notes_AddCountMarkRead()
    {
        _server.SetTeamNotes(new TeamNotesService(Sub("team-notes")));
        var project = Sub("project");

        await Call("notes.add", new { projectPath = project, role = "planner", message = "plan ready" });
        Assert.Equal(1, (await Call("notes.getUnreadCount", new { projectPath = project })).GetProperty("count").GetInt32());
        await Call("notes.markAllRead", new { projectPath = project });

        var notes = await Call("notes.list", new { projectPath = project });
        Assert.Equal("plan ready", notes[0].GetProperty("message").GetString());
        Assert.True(notes[0].GetProperty("isRead").GetBoolean());
    }

    [Fact]
    public async Task Alias_AssignResolveRemove()
    {
        _server.SetAliasRegistry(new AliasRegistryService { PersistPathOverride = Path.Combine(_dir, "aliases.json") });

        await Call("alias.assign", new { alias = "Nightly", kind = "chat", id = "c-1" });
        var resolved = await Call("alias.resolve", new { alias = "nightly" });
        Assert.Equal("c-1", resolved.GetProperty("id").GetString());
        Assert.Equal("c-1", (await Call("chat.find", new { alias = "nightly" })).GetProperty("chatId").GetString());

        await Call("alias.remove", new { alias = "nightly" });
        Assert.Equal("not-found", (await Call("alias.resolve", new { alias = "nightly" })).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Alias_AssignThatCannotBeSavedFailsAndIsNotKept()
    {
        // A directory in the store's place: the store reads as empty but cannot be written.
        _server.SetAliasRegistry(new AliasRegistryService { PersistPathOverride = Sub("aliases.json") });

        await Assert.ThrowsAnyAsync<Exception>(() => Call("alias.assign", new { alias = "nightly", kind = "chat", id = "c-1" }));
        Assert.Equal("not-found", (await Call("alias.resolve", new { alias = "nightly" })).GetProperty("status").GetString());
    }

    [Fact]
    public async Task Todo_ListsAProjectsOpenItemsAcrossTabs()
    {
        var storage = new TodoStorageService(Sub("todos"));
        _server.SetTodoStorage(storage);
        storage.Save("tab-1", [new TodoItem { Text = "ship it", ProjectPath = "/p/one" }, new TodoItem { Text = "other", ProjectPath = "/p/two" }]);

        var items = await Call("todo.list", new { projectPath = "/p/one" });

        Assert.Equal(1, items.GetArrayLength());
        Assert.Equal("ship it", items[0].GetProperty("text").GetString());
    }

    [Fact]
    public async Task Settings_ListOnTheDaemonReadsTheBaseValues()
    {
        _server.SetSettings(new SettingsService(Sub("settings")), new AppSettings { ReviewerEnabled = true });
        _server.SetDaemonWorkingDirectoryLookup(_ => null!);

        var rows = (await Call("settings.list")).GetProperty("settings").EnumerateArray().ToList();

        Assert.True(rows.Single(r => r.GetProperty("key").GetString() == "ReviewerEnabled").GetProperty("value").GetBoolean());
    }

    [Theory]
    [InlineData("{\"a\": 1,}", true)]
    [InlineData("{\"a\": }", false)]
    public async Task JsonValidate_ReportsTheVerdict(string json, bool valid)
    {
        _server.SetJsonValidation(new JsonValidationService());
        Assert.Equal(valid, (await Call("json.validate", new { json })).GetProperty("Valid").GetBoolean());
    }

    [Fact]
    public async Task DevKb_ListsRequiredArticlesAndReadsOne()
    {
        var kb = Sub("devkb");
        File.WriteAllText(Path.Combine(kb, "style.md"), "---\ntitle: Style\ntags: code, review\nrequired: true\n---\nUse tabs.");
        File.WriteAllText(Path.Combine(kb, "misc.md"), "Anything.");
        _server.SetDevKbService(new DevKbService(kb));

        var required = (await Call("devkb.list", new { requiredOnly = true })).GetProperty("results");
        Assert.Equal("style", Assert.Single(required.EnumerateArray().ToList()).GetProperty("Id").GetString());
        Assert.Equal("Use tabs.", (await Call("devkb.read", new { id = "style" })).GetProperty("ContentMd").GetString());
    }

    [Fact]
    public async Task History_SearchFindsAllTermsInTheStoredChat()
    {
        var history = new ChatHistoryService(historyDir: Sub("history"));
        var chatId = Guid.NewGuid().ToString();
        history.Save(new ChatHistoryEntry
        {
            Id = chatId,
            Messages =
            [
                new ChatMessage { Role = MessageRole.User, Text = "deploy the staging build" },
                new ChatMessage { Role = MessageRole.Assistant, Text = "Staging deploy finished" },
                new ChatMessage { Role = MessageRole.User, Text = "now production" },
            ],
        });
        _server.SetChatHistory(history);

        var found = await Call("history.search", new { chatId, query = "staging deploy" });

        Assert.Equal(2, found.GetProperty("matchCount").GetInt32());
        Assert.Equal("assistant", found.GetProperty("results")[1].GetProperty("role").GetString());
    }

    [Theory]
    [InlineData(HttpStatusCode.OK, null)]
    [InlineData(HttpStatusCode.Forbidden, MailCommands.PremiumGateMessage)]
    public async Task Mail_ListsTheInboxOrReportsThePremiumGate(HttpStatusCode status, string? error)
    {
        var body = "[{\"uid\":\"7\",\"from\":\"a@example.org\",\"subject\":\"Hi\",\"seen\":false}]";
        var mail = new MailCloudClient(
            (method, url) => new HttpRequestMessage(method, url),
            (req, _) => Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") }),
            "http://127.0.0.1:9");
        await Assert.ThrowsAsync<InvalidOperationException>(() => Call("mail.list"));
        _server.SetMailCommands(new MailCommands(mail, (_, _) => Task.FromResult("")));

        if (error is not null)
        {
            Assert.Equal(error, (await Assert.ThrowsAsync<InvalidOperationException>(() => Call("mail.list"))).Message);
            return;
        }
        var messages = (await Call("mail.list")).GetProperty("messages");
        Assert.Equal("Hi", messages[0].GetProperty("subject").GetString());
    }

    [Fact]
    public async Task RolesList_ShowsTheNodeBreakerOfTheRolesCognit_AsTheDesktopWiresIt()
    {
        var settings = new AppSettings
        {
            OpenAiProviders = [new OpenAiProvider { Id = "lan", MachineId = "node-1", DefaultModelId = "m" }],
            Cognits = [new Cognit { Id = "c1", ProviderId = "lan", ModelId = "m" }],
            RoleAssignments = [new RoleAssignment { Role = "developer", CognitId = "c1" }],
        };
        var cognits = new CognitRegistry(null!, settings, new ImmediateUiDispatcher());
        var providers = new OpenAiProviderRegistry(null!, settings);
        using var openAi = new OpenAiCompatibleService(null!, testMode: true);
        using var ollama = new OllamaService();
        // As MainWindow joins the pipe to the LLM stack.
        _server.SetCognitRegistry(cognits);
        _server.SetLlmRoleRouter(new LlmRoleRouter(openAi, cognits, providers, ollama, new RolePromptService()));
        _server.SetRoleBreakerState(RoleRoutingRows.BreakerSeam(cognits, providers, openAi));
        openAi.ReportNodeBudgetOverrun("node-1");
        openAi.ReportNodeBudgetOverrun("node-1");

        var rows = (await Call("roles.list")).GetProperty("roles").EnumerateArray().ToList();

        Assert.True(rows.Single(r => r.GetProperty("Role").GetString() == "developer").GetProperty("BreakerOpen").GetBoolean());
        Assert.False(rows.Single(r => r.GetProperty("Role").GetString() == "reviewer").GetProperty("BreakerOpen").GetBoolean());
    }

    [Fact]
    public async Task FindingsList_LeavesOutStoredBuildWarningsWhoseCodeIsIgnored()
    {
        var store = new BuildWarningStorageService(Sub("build-warnings"));
        var project = Sub("project");
        store.Record(project, [new ParsedBuildWarning("CS0168", "unused variable", project, "", ""), new ParsedBuildWarning("CS8618", "non-nullable field", project, "", "")]);
        // As MainWindow joins the pipe to the stored build warnings and the settings' ignore list.
        _server.SetBuildWarningStorage(store);
        _server.SetIgnoredBuildWarningCodes(() => ["CS86*"]);

        var rows = (await Call("findings.list")).EnumerateArray().ToList();

        Assert.Equal("CS0168", Assert.Single(rows).GetProperty("code").GetString());
    }

    [Fact]
    public async Task Orchestrator_CommandsByPathReachTheOrchestratorOnceItFocusesThatProject()
    {
        _server.SetUiDispatcher(new ImmediateUiDispatcher());
        using var backlog = new BacklogService(Sub("team"));
        using var orchestrator = new TeamOrchestratorService(backlog, new GitService());
        _server.RegisterOrchestrator(orchestrator);
        var project = Sub("project");

        // The desktop's tab host focuses the active tab's project.
        orchestrator.Configure("claude", project);

        Assert.True((await Call("orchestrator.status", new { projectPath = project })).GetProperty("ok").GetBoolean());
    }
}
