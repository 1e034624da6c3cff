using System.IO;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// This machine's project inventory for the machines window: the folders one level under the
/// new-projects root, rescanned only when the last scan is older than the staleness limit.
/// <see cref="Current"/> stays the same object until a rescan replaces it.
/// </summary>
public sealed class MeshProjectInventory
{
    private readonly GitService? _gitService;
    private readonly Func<DateTime> _nowUtc;
    private readonly TimeSpan _ttl;
    private readonly int _maxProjects;
    private readonly Func<string?> _root;
    private DateTime _scannedAtUtc = DateTime.MinValue;

    public MeshProjectInventory(GitService? gitService, Func<DateTime>? nowUtc, int ttlMs, int maxProjects, Func<string?> root)
    {
        _gitService = gitService;
        _nowUtc = nowUtc ?? (() => DateTime.UtcNow);
        _ttl = TimeSpan.FromMilliseconds(ttlMs);
        _maxProjects = maxProjects;
        _root = root;
    }

    public ProjectInventorySnapshot Current { get; private set; } = new(Array.Empty<MeshProjectDescriptor>(), null, "Not scanned yet.");

    /// <summary>Rescans when the last scan is older than <paramref name="maxAge"/> (the inventory's own limit when null).</summary>
    public void RefreshIfStale(TimeSpan? maxAge = null)
    {
        var now = _nowUtc();
        if (now - _scannedAtUtc < (maxAge ?? _ttl)) return;
        _scannedAtUtc = now;
        Current = Scan();
    }

    private ProjectInventorySnapshot Scan()
    {
        var root = _root();
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            return new(Array.Empty<MeshProjectDescriptor>(), root, "The projects folder does not exist.");
        try
        {
            var projects = Directory.GetDirectories(root)
                .OrderBy(d => d, StringComparer.OrdinalIgnoreCase)
                .Take(_maxProjects)
                .Select(d => new MeshProjectDescriptor
                {
                    Path = d,
                    Name = Path.GetFileName(d),
                    IsRepo = Directory.Exists(Path.Combine(d, ".git")),
                })
                .ToList();
            // With a git service, each repository also reports its current branch.
            if (_gitService is not null)
                foreach (var p in projects.Where(p => p.IsRepo))
                    p.Branch = Task.Run(() => _gitService.GetStatusDetailedAsync(p.Path)).GetAwaiter().GetResult().Branch;
            return new(projects, root, projects.Count == 0 ? "No projects found." : null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new(Array.Empty<MeshProjectDescriptor>(), root, ex.Message);
        }
    }
}
