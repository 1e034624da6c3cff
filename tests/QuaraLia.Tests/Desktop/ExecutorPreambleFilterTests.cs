using QuaraLia.Core.Models;
using QuaraLia.Models;
using QuaraLia.Services.Executor;
using QuaraLia.ViewModels;

namespace QuaraLia.Tests.Desktop;

public sealed class ExecutorPreambleFilterTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ql-preamble-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void Executor_sections_drop_manager_only_parts_keep_own_project_and_take_executor_charter()
    {
        Directory.CreateDirectory(Path.Combine(_root, "memory", "process"));
        File.WriteAllText(Path.Combine(_root, "memory", "process", "_charter-executor.md"), "  build only  ");
        var manager = new ChatSessionViewModel.OpenAiPreambleSections(
            $"<project-registry>\n- mine `{_root}`\n- other `/elsewhere`\n</project-registry>", "vault", "manager charter", "global");

        var executor = ExecutorPreambleFilter.FilterForExecutor(manager, new ExecutorToolScope(_root, "worker"), TrustProfile.TrustedExecutor);

        Assert.Equal($"<project-registry>\n- mine `{_root}`\n</project-registry>", executor.ProjectRegistrySection);
        Assert.Null(executor.SecretVaultSection);
        Assert.Null(executor.ClaudeMdGlobal);
        Assert.Equal("build only", executor.ProcessCharterSection);
        Assert.Equal("vault", manager.SecretVaultSection);
    }
}
