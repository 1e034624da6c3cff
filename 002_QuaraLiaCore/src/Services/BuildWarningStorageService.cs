using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// BW v2: durable per-project store of surfaced build / static-analysis warnings, with click
/// stats (first seen · last seen · count) and a remembered "already reviewed" hide flag per
/// warning.
///
/// WHY: a warning page asks to review only the NEW warnings, keeps every previously surfaced
/// one with its stats visible, and lets each be hidden once reviewed — and that set SURVIVES
/// task switching AND app restart (the files are restart-safe).
///
/// STORE LAYOUT (mirrors [ChatIssueStorageService](ChatIssueStorageService.cs)): one JSON
/// file per project under `%LOCALAPPDATA%\IBraveLor\build-warnings\`, named by the SHA256 of the
/// project path. ONE file each, read at most once per query (the `chat-issues/*.json` lesson —
/// data the UI renders is persisted as files and read once, never folded over a log).
/// </summary>
public class BuildWarningStorageService
{
    /// <summary>Default (and normal max) per-project cap. 500 is effectively unbounded for
    /// QuaraLia; tests construct the store with a small cap to exercise eviction.</summary>
    private const int DefaultMaxPerProject = 500;

    private readonly string _dir;
    private readonly int _maxPerProject;
    private volatile Func<IReadOnlyList<string>>? _ignoredCodesProvider;

    /// <summary>Wire the ignored-codes reader (composition root). Unset = no suppression
    /// (the unit-test default constructor). Volatile: independent of _fileLock acquisition order.</summary>
    public void SetIgnoredBuildWarningCodes(Func<IReadOnlyList<string>> provider)
    {
        _ignoredCodesProvider = provider;
    }

    private static readonly string DefaultDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "build-warnings");

    /// <summary>Same lock-discipline deviation as <see cref="ChatIssueStorageService"/>: the id/path → one
    /// file mapping can't shard the lock, and every public method is sub-millisecond by construction
    /// (one-file model) — yield on the calling thread, never Task.Run.</summary>
    private readonly object _fileLock = new();

    /// <summary>Fires (off-lock) with the canonical projectPath after a successful
    /// <see cref="Record"/> batch or a real hide-flag flip — the single refresh mechanism:
    /// the Warnings page resubscribes on demand.</summary>
    public event Action<string>? OnChanged;

    /// <summary>Production default dir, generous cap.</summary>
    public BuildWarningStorageService() : this(DefaultDir, DefaultMaxPerProject) { }

    /// <param name="dirOverride">Absolute directory for the per-project files (tests).</param>
    /// <param name="maxPerProject">Per-project finding cap (tests use a small cap to exercise
    /// eviction; production uses <see cref="DefaultMaxPerProject"/>).</param>
    public BuildWarningStorageService(string dirOverride, int maxPerProject = DefaultMaxPerProject)
    {
        _dir = dirOverride;
        // A cap below 1 is raised to 1, so EnforceCap always keeps at least the most recently seen
        // finding. For example, maxPerProject 0 behaves as 1.
        _maxPerProject = maxPerProject < 1 ? 1 : maxPerProject;
        // A directory that can't be created is only logged, so construction never throws; later
        // reads and writes surface their own failures.
        try { Directory.CreateDirectory(_dir); }
        catch (Exception ex) { CoreDiagnostics.Log("BUILDWARN", $"CreateDirectory failed: {ex.Message}"); }
    }

    /// <summary>
    /// Record a batch of parsed warnings surfaced for one build of <paramref name="projectPath"/>.
    /// Each is matched by <see cref="BuildWarningFinding.ComputeDedupKey"/>: a known key bumps
    /// <c>Count</c> / <c>LastSeen</c> but PRESERVES its <c>Hidden</c> flag and <c>FirstSeen</c> (the
    /// user reviewed it — re-surfacing it must not un-hide it or reset when it was first seen); a new
    /// key is appended. Enforces the per-project LRU cap on the persisted list.
    /// </summary>
    public void Record(string projectPath, IReadOnlyList<ParsedBuildWarning> parsedWarnings, DateTime nowUtc)
    {
        // A blank path or a null or empty batch returns before any file access, and no OnChanged
        // fires.
        if (string.IsNullOrWhiteSpace(projectPath) || parsedWarnings is null || parsedWarnings.Count == 0) return;
        // Canonicalise before hashing, so two spellings of the same project folder land in one
        // file.
        projectPath = CanonicalizeBucketKey(projectPath);
        // Invoked once per batch and outside the lock: every warning in the batch is judged
        // against the same list, and a slow provider never holds _fileLock.
        var ignored = _ignoredCodesProvider?.Invoke();
        lock (_fileLock)
        {
            var findings = LoadInternal(projectPath, out _);
            // Stored keys must be unique, because ToDictionary throws on a duplicate DedupKey.
            // Record keeps them unique by registering each appended finding in byKey.
            var byKey = findings.ToDictionary(f => f.DedupKey, StringComparer.Ordinal);
            foreach (var p in parsedWarnings)
            {
                if (BuildWarningFilter.IsIgnored(p.Code, ignored)) continue;
                // The key uses the warning's own ProjectPath, not the canonical bucket path, so
                // dedup identity follows whatever path the parser reported.
                var key = BuildWarningFinding.ComputeDedupKey(p.ProjectPath, p.Code, p.Subject);
                if (byKey.TryGetValue(key, out var existing))
                {
                    // A warning repeated within one batch bumps Count once per repeat, because its
                    // first occurrence was added to byKey below. For example, the same new warning
                    // three times in one batch ends with Count 3.
                    existing.Count++;
                    existing.LastSeen = nowUtc;
                    // Refresh volatile display text/url (a recurring warning's wording can change).
                    existing.Text = p.Text;
                    existing.Url = p.Url;
                    // Hidden + FirstSeen preserved: reviewing must not reset when it was first seen.
                    continue;
                }
                var f = new BuildWarningFinding
                {
                    Code = p.Code,
                    Text = p.Text,
                    ProjectPath = p.ProjectPath,
                    ProjectName = LeafOf(p.ProjectPath),
                    Url = p.Url,
                    Subject = p.Subject,
                    FirstSeen = nowUtc,
                    LastSeen = nowUtc,
                    Count = 1,
                    Hidden = false,
                };
                findings.Add(f);
                // Register the new finding so a later duplicate in this batch updates it instead
                // of appending a second copy.
                byKey[key] = f;
            }
            // Cap before saving, so the file never holds more than _maxPerProject findings after a
            // Record.
            EnforceCap(findings);
            SaveInternal(projectPath, findings);
        }
        // Fires even when every warning in the batch was ignored.
        OnChanged?.Invoke(projectPath);
    }

    /// <summary>Record with <see cref="DateTime.UtcNow"/> (the production caller).</summary>
    public void Record(string projectPath, IReadOnlyList<ParsedBuildWarning> parsedWarnings)
        => Record(projectPath, parsedWarnings, DateTime.UtcNow);

    /// <summary>All findings for a project, in stored order (oldest first). Empty list when none.</summary>
    public List<BuildWarningFinding> Load(string projectPath)
    {
        if (string.IsNullOrWhiteSpace(projectPath)) return new List<BuildWarningFinding>();
        projectPath = CanonicalizeBucketKey(projectPath);
        lock (_fileLock)
        {
            // The list is deserialized afresh on each call, so a caller editing it changes nothing
            // on disk until Record or SetHidden saves.
            return LoadInternal(projectPath, out _);
        }
    }

    /// <summary>
    /// Cross-project warning-badge source: one directory sweep per
    /// call, returning only the projects that have at least one finding, keyed by the
    /// canonical project path stored IN the file (NOT the enumerated filename — the
    /// RegisterProject filename-vs-canonical-path lesson). Corrupt-named backups skipped.
    /// One-file-per-project makes this a read of each live file at most once per call.
    /// </summary>
    public Dictionary<string, List<BuildWarningFinding>> LoadAll()
    {
        var result = new Dictionary<string, List<BuildWarningFinding>>();
        lock (_fileLock)
        {
            // The lock covers the whole sweep so no Record or SetHidden rewrites a file while it
            // is being read. Unlike LoadInternal, an unreadable file here is only logged and left
            // in place.
            if (!Directory.Exists(_dir)) return result;
            foreach (var path in Directory.EnumerateFiles(_dir, "*.json"))
            {
                var name = Path.GetFileName(path);
                // Corrupt backups are inspect-only, never data.
                if (name.Contains(".corrupt-")) continue;
                try
                {
                    var file = JsonSerializer.Deserialize<BuildWarningFile>(
                        File.ReadAllText(path), JsonDefaults.ReadOptions);
                    // A file without its canonical ProjectPath has no key to report under, so it
                    // is skipped.
                    if (file is null || string.IsNullOrEmpty(file.ProjectPath)) continue;
                    // Projects with zero findings are omitted, matching SaveInternal, which
                    // deletes a file once its list is empty.
                    if (file.Findings.Count > 0) result[file.ProjectPath] = file.Findings;
                }
                catch (Exception ex)
                {
                    CoreDiagnostics.Log("BUILDWARN",
                        $"LoadAll read failed for {name}: {ex.Message}");
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Flip the remembered "already reviewed" flag on one finding. Only rewrites the file (and bumps
    /// nothing else) when the flag actually changes. No-op when the project or key isn't found.
    /// </summary>
    public void SetHidden(string projectPath, string dedupKey, bool hidden)
    {
        if (string.IsNullOrWhiteSpace(projectPath) || string.IsNullOrEmpty(dedupKey)) return;
        projectPath = CanonicalizeBucketKey(projectPath);
        bool changed = false;
        lock (_fileLock)
        {
            var findings = LoadInternal(projectPath, out _);
            var f = findings.FirstOrDefault(f => string.Equals(f.DedupKey, dedupKey, StringComparison.Ordinal));
            // Returning inside the lock leaves changed false, so an unknown key or an unchanged
            // flag writes nothing and raises no event.
            if (f is null || f.Hidden == hidden) return;
            f.Hidden = hidden;
            SaveInternal(projectPath, findings);
            changed = true;
        }
        // A real flag flip changed the pending list — subscribers may re-render. No-op (and thus
        // no notification) when the flag already had the requested value.
        if (changed) OnChanged?.Invoke(projectPath);
    }

    // ---- internals (callers hold _fileLock) ----

    /// <param name="existed">True when the project's file existed at all; false means no file
    /// (the normal case for a project that has never surfaced a warning). A file that EXISTS but
    /// fails to read/parse yields an empty list AND is quarantined, so `existed` stays true.</param>
    private List<BuildWarningFinding> LoadInternal(string projectPath, out bool existed)
    {
        var path = PathFor(projectPath);
        existed = File.Exists(path);
        if (!existed) return new List<BuildWarningFinding>();
        try
        {
            var file = JsonSerializer.Deserialize<BuildWarningFile>(File.ReadAllText(path), JsonDefaults.ReadOptions);
            // A file holding only JSON null deserializes to null and yields an empty list without
            // being quarantined.
            return file?.Findings ?? new List<BuildWarningFinding>();
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("BUILDWARN", $"Load failed for {projectPath}: {ex.Message}");
            // Move the unreadable file aside once so the user can normally recover it by hand from
            // `build-warnings\`, instead of the next Record-from-empty write silently starting a
            // fresh file on top of it (data loss). Hidden flags are display-only, so one backup
            // per load is kept.
            try
            {
                // The millisecond UTC stamp keeps successive backups of the same file distinct;
                // File.Move fails if the target name already exists.
                var stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
                var backup = path + ".corrupt-" + stamp;
                File.Move(path, backup);
                CoreDiagnostics.Log("BUILDWARN", $"Backed up corrupt {Path.GetFileName(path)} -> {Path.GetFileName(backup)}");
            }
            catch (Exception bex)
            {
                // Move failed — the file is genuinely unreadable/locked.
                CoreDiagnostics.Log("BUILDWARN", $"Backup of corrupt {Path.GetFileName(path)} failed: {bex.Message}");
            }
            // Once the move succeeded the original path is free, so the next Record writes a fresh
            // file holding only the new batch.
            return new List<BuildWarningFinding>();
        }
    }

    private void SaveInternal(string projectPath, List<BuildWarningFinding> findings)
    {
        var path = PathFor(projectPath);
        // Record reaches here with an empty list only when the loaded list was empty and every
        // warning in the batch was ignored. SetHidden never does, since it needs a found finding.
        if (findings.Count == 0)
        {
            // Nothing to remember for this project — drop the file rather than persisting an empty shell.
            if (File.Exists(path)) File.Delete(path);
            return;
        }
        // ProjectPath stores the canonical path, which LoadAll reports as its key instead of the
        // hashed file name.
        var file = new BuildWarningFile { SchemaVersion = 1, ProjectPath = projectPath, Findings = findings };
        var json = JsonSerializer.Serialize(file, JsonDefaults.Options);
        FileHelper.AtomicWrite(path, json);
    }

    /// <summary>Keep at most <c>_maxPerProject</c> findings, evicting the LEAST-RECENTLY-SEEN
    /// (oldest <c>LastSeen</c>) first so active warnings always survive a long-lived project.
    /// Eviction removes a finding outright (its saved hide flag goes with it) — acceptable: a
    /// 21-warning project never approaches the cap, and a finding untouched for that long is gone anyway.</summary>
    private void EnforceCap(List<BuildWarningFinding> findings)
    {
        if (findings.Count <= _maxPerProject) return;
        // Ascending LastSeen puts the least recently seen first, so RemoveRange(0, drop) evicts
        // them; for example, cap 3 with 5 findings drops the 2 oldest. The sort also rewrites the
        // stored order to LastSeen order. Findings from one batch share nowUtc, so the order among
        // those ties is not defined.
        findings.Sort((a, b) => a.LastSeen.CompareTo(b.LastSeen));
        var drop = findings.Count - _maxPerProject;
        findings.RemoveRange(0, drop);
    }

    private string PathFor(string projectPath) => Path.Combine(_dir, FileNameFor(projectPath) + ".json");

    private static string FileNameFor(string projectPath)
    {
        // Trim and lower-case before hashing, so paths differing only in case or surrounding
        // spaces share one file. The name is the 64-character lowercase hex of the 32-byte
        // SHA-256.
        var key = projectPath.Trim().ToLowerInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>Canonical key for the per-project bucket FILE name: see
    /// <see cref="ChatIssueStorageService.CanonicalizeBucketKey"/>. Backtick-bearing style dirs are the
    /// observed multi-file split in this store; without this the same project's warnings fragment across
    /// two buckets and the Warnings page reads an arbitrary one, so warnings vanish after a switch.</summary>
    private static string CanonicalizeBucketKey(string projectPath)
    {
        var t = projectPath.Trim();
        // Trailing separators are removed so "C:\src\app\" and "C:\src\app" share a bucket. If
        // resolution throws, the trimmed input is used as given.
        try { return (Win32Path.GetFinalPath(t) ?? Path.GetFullPath(t)).TrimEnd('/', '\\'); }
        catch { return t.TrimEnd('/', '\\'); }
    }

    private static string LeafOf(string projectPath)
    {
        if (string.IsNullOrEmpty(projectPath)) return "";
        var trimmed = projectPath.TrimEnd('/', '\\');
        int i = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        // For example, "C:\src\app\" gives "app", while a path with no separator is returned
        // whole.
        return i < 0 ? trimmed : trimmed.Substring(i + 1);
    }
}
