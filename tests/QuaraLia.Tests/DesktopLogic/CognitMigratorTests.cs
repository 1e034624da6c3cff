using QuaraLia.Core.Models;
using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopLogic;

/// <summary>CognitMigrator: a v4 profile's Ollama RoleModels map moved onto cognits (App.Startup runs it once after the settings load).</summary>
public class CognitMigratorTests
{
    [Fact]
    public void Legacy_role_models_become_one_local_provider_shared_cognits_and_role_assignments()
    {
        var settings = new AppSettings
        {
            Ollama = new OllamaSettings { RoleModels = new() { ["coder"] = "llama3", ["reviewer"] = "llama3", ["planner"] = "Claude" } },
        };

        CognitMigrator.MigrateIfNeeded(settings, null);

        var provider = Assert.Single(settings.OpenAiProviders);
        Assert.Equal("http://localhost:11434/v1", provider.ApiEndpoint);
        var cognit = Assert.Single(settings.Cognits);
        Assert.Equal((provider.Id, "llama3"), (cognit.ProviderId, cognit.ModelId));
        Assert.Equal(new (string, string?)[] { ("coder", cognit.Id), ("reviewer", cognit.Id), ("planner", null) },
            settings.RoleAssignments.Select(r => (r.Role, r.CognitId)));
        Assert.Null(settings.Ollama.RoleModels);
        Assert.True(settings.MigratedToCognits);
    }

    [Fact]
    public void An_existing_local_provider_is_reused_and_an_existing_role_assignment_wins()
    {
        var local = new OpenAiProvider { Id = "", ApiEndpoint = "http://127.0.0.1:11434/v1", AllowPrivateNetwork = false };
        var settings = new AppSettings
        {
            OpenAiProviders = [local],
            RoleAssignments = [new RoleAssignment { Role = "CODER", CognitId = "kept" }],
            Ollama = new OllamaSettings { RoleModels = new() { ["coder"] = "qwen" } },
        };

        CognitMigrator.MigrateIfNeeded(settings, null);

        Assert.Same(local, Assert.Single(settings.OpenAiProviders));
        Assert.True(local.AllowPrivateNetwork);
        Assert.Equal(local.Id, Assert.Single(settings.Cognits).ProviderId);
        Assert.NotEmpty(local.Id);
        Assert.Equal("kept", Assert.Single(settings.RoleAssignments).CognitId);
    }

    [Fact]
    public void A_profile_already_migrated_is_left_alone()
    {
        var settings = new AppSettings
        {
            MigratedToCognits = true,
            Ollama = new OllamaSettings { RoleModels = new() { ["coder"] = "qwen" } },
        };

        CognitMigrator.MigrateIfNeeded(settings, null);

        Assert.NotNull(settings.Ollama.RoleModels);
        Assert.Empty(settings.Cognits);
    }
}
