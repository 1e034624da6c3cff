using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia.Tests.DesktopLogic;

/// <summary>The Secretary's backend choice SecretaryConversationManager makes through SecretaryBackendBuilder
/// (its backend-factory seam keeps any Claude CLI from launching).</summary>
public sealed class SecretaryBackendBuilderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("ql-secretary-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private static (SecretaryBackendResult Result, SecretaryBackendSpec Spec) Build(
        string workingDir, bool providerEnabled = true, string? cognitId = "c1")
    {
        var settings = new AppSettings
        {
            OpenAiProviders = [new OpenAiProvider { Id = "lan", Enabled = providerEnabled, DefaultModelId = "m", ApiKeySecretName = "", AllowPrivateNetwork = true }],
            Cognits = [new Cognit { Id = "c1", Name = "Ada", ProviderId = "lan", ModelId = "m" }],
            RoleAssignments = [new RoleAssignment { Role = "Secretary", CognitId = cognitId }],
        };
        SecretaryBackendSpec spec = null!;
        var builder = new SecretaryBackendBuilder(
            new CognitRegistry(null!, settings, new ImmediateUiDispatcher()),
            new OpenAiProviderRegistry(null!, settings),
            new OpenAiCompatibleService(null!, testMode: true),
            s => { spec = s; return null!; });
        return (builder.Build("chat-1", "/p", workingDir, "claude"), spec);
    }

    [Fact]
    public void An_assigned_usable_cognit_runs_the_secretary_without_write_or_web_tools()
    {
        var (result, spec) = Build(_dir);

        Assert.Equal((SecretaryBackendKind.Cognit, "Ada"), (result.Kind, result.ActingName));
        Assert.Equal(("lan", "m"), (spec.Provider!.Id, spec.Cognit!.ModelId));
        Assert.StartsWith("You are Ada, acting as the Secretary", spec.SystemPrompt);
        Assert.Contains("- Chat id: chat-1", spec.SystemPrompt);
        Assert.Equal(new[] { "Bash", "Glob", "Grep", "Read" }, spec.Tools!.GetRegisteredToolNames().Order());
    }

    [Theory]
    [InlineData(false, "c1", true)]
    [InlineData(true, null, true)]
    [InlineData(true, "c1", false)]
    public void A_disabled_provider_an_empty_assignment_or_a_missing_directory_falls_back_to_claude(
        bool providerEnabled, string? cognitId, bool dirExists)
    {
        var (result, spec) = Build(dirExists ? _dir : Path.Combine(_dir, "gone"), providerEnabled, cognitId);

        Assert.Equal((SecretaryBackendKind.Claude, "Claude"), (result.Kind, result.ActingName));
        Assert.Equal(SecretaryBackendKind.Claude, spec.Kind);
        Assert.Null(spec.Provider);
        Assert.StartsWith("You are Claude, acting as the Secretary", spec.SystemPrompt);
    }
}
