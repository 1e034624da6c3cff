using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// The machine-wide Team pipeline lock: at most one host (desktop or daemon) on a machine runs the
/// Team orchestrator. Held as an exclusively opened lock file, so the operating system frees it
/// when the holding process ends; disposing releases it.
/// </summary>
public sealed class TeamPipelineOwnership : IDisposable
{
    private static readonly string DefaultLockPath = Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "team-pipeline.lock");

    private FileStream? _lock;

    private TeamPipelineOwnership(FileStream lockFile) => _lock = lockFile;

    /// <summary>
    /// Takes the lock; false (and a null <paramref name="ownership"/>) when another host holds it.
    /// </summary>
    public static bool TryAcquire(out TeamPipelineOwnership? ownership, string? lockPath = null)
    {
        var path = lockPath ?? DefaultLockPath;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            ownership = new TeamPipelineOwnership(stream);
            return true;
        }
        catch (IOException)
        {
            ownership = null;
            return false;
        }
    }

    public void Dispose() => Interlocked.Exchange(ref _lock, null)?.Dispose();
}
