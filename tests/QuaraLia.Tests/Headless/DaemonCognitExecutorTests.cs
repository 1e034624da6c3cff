using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Tools;

namespace QuaraLia.Tests.Headless;

/// <summary>The cognit executor deps as the daemon's Main sets them: a Cognit on the developer role
/// runs the daemon's dev turn, and an edit of settings.json reaches the next turn.</summary>
public sealed class DaemonCognitExecutorTests
{
    [Fact]
    public void DeveloperRoleOnACognit_DaemonDevTurnRunsOnTheCognitExecutor_UntilSettingsJsonUnassignsIt()
    {
        var dir = Directory.CreateTempSubdirectory("quaralia-cognit-").FullName;
        try
        {
            var settingsService = new SettingsService(dir);
            settingsService.Save(new AppSettings
            {
                SettingsVersion = SettingsService.CurrentSettingsVersion,
                OpenAiProviders = [new OpenAiProvider { Id = "lan", ApiEndpoint = "http://localhost:1234/v1", DefaultModelId = "m", AllowPrivateNetwork = true }],
                Cognits = [new Cognit { Id = "c1", ProviderId = "lan", ModelId = "m" }],
                RoleAssignments = [new RoleAssignment { Role = "developer", CognitId = "c1" }],
            });

            // As Main builds it, over the settings on disk.
            var settings = settingsService.Load();
            var vault = new SecretVaultService(settingsService, settings);
            vault.Reload();
            using var openAi = new OpenAiCompatibleService(vault, localHost: new LocalLlmHost("self", dir));
            using var ollama = new OllamaService();
            var providers = new OpenAiProviderRegistry(settingsService, settings);
            var cognits = new CognitRegistry(settingsService, settings, new ImmediateUiDispatcher());
            var router = new LlmRoleRouter(openAi, cognits, providers, ollama, new RolePromptService());
            using var reloader = new LiveRoutingReloader(settingsService, cognits, providers, vault, settings);
            InProcessCliBackendFactory.CognitExecutorProvider = () =>
            {
                reloader.EnsureFreshForTurn();
                return new CognitExecutorDeps(cognits, providers, openAi, _ => DefaultToolset.Create(), reloader.CurrentMaxIterations, router);
            };

            using var backend = InProcessCliBackendFactory.CreateDaemonDevBackend("claude", dir, "dev", "m", AuditKind.Feature);
            Assert.IsType<OpenAiCliBackend>(backend);

            // The role unassigned in settings.json while the daemon runs: the next dev turn no longer runs on the Cognit.
            var edited = settingsService.Load();
            edited.RoleAssignments = [];
            settingsService.Save(edited);
            using var next = InProcessCliBackendFactory.CreateDaemonDevBackend("claude", dir, "dev", "m", AuditKind.Feature);
            Assert.IsNotType<OpenAiCliBackend>(next);
        }
        finally
        {
            InProcessCliBackendFactory.CognitExecutorProvider = null;
            Directory.Delete(dir, true);
        }
    }
}
