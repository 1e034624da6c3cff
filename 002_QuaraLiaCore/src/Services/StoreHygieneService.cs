using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using System.IO;

namespace QuaraLia.Core.Services;

/// <summary>
/// Accounting and guarded retirement of the on-disk store's
/// file classes. Remnants are retired PER MONOLITH, and only when that
/// monolith loads fully live; seg-*.dat is live-list-gated, and every delete
/// is age-gated.
/// </summary>
public sealed class StoreHygieneService
{
    private const string ChatDirSuffix = ".chat";
    private const string HeadFileName = "head.dat";
    private const string DatMarker = ".dat";
    private const string BakSuffix = ".bak";
    private const string MigratedSuffix = ".migrated";
    private static readonly string DefaultHistoryDir =
        Path.Combine(AppPaths.StateRoot, "QuaraLia", "history");
    // One-off historical trees in the history root. pre-headless-backup is
    // counted but never reported as deletable.
    private static readonly HashSet<string> OwnerOneOffDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "pre-headless-backup", "forkbackup-20260703", "brokenchat-backup-20260703",
    };
    /// <summary>
    /// pre-headless-backup is left out of this set, so the listing always reports it as not
    /// deletable.
    /// </summary>
    private static readonly HashSet<string> DeletableOwnerOneOffDirs = new(StringComparer.OrdinalIgnoreCase)
    {
        "forkbackup-20260703", "brokenchat-backup-20260703",
    };

    // Files whose LastWriteTimeUtc is within this window are skipped by age
    // and cleaned on a later pass.
    private static readonly TimeSpan DefaultMaxAge = TimeSpan.FromDays(30);

    private readonly string _historyDir;
    private readonly ChatHistoryService _chatHistory;

    public StoreHygieneService(ChatHistoryService chatHistory = null, string historyDir = null)
    {
        _historyDir = historyDir ?? DefaultHistoryDir;
        _chatHistory = chatHistory;
    }

    /// <summary>
    /// Pure stat pass — zero file writes.
    /// No '.dat' reads, no '.chat' opens: extension classification only.
    /// </summary>
    public StoreAccountingReport Analyze()
    {
        var live = new Accumulator();
        var seg = new Accumulator();
        var idx = new Accumulator();
        var bak = new Accumulator();
        var migrated = new Accumulator();
        var tmp = new Accumulator();
        var owner = new Accumulator();
        var unknown = new Accumulator();

        if (Directory.Exists(_historyDir))
        {
            foreach (var file in SafeEnumerateFiles(_historyDir))
                ClassifyFile(file, live, idx, bak, migrated, tmp, unknown);

            foreach (var dir in SafeEnumerateDirectories(_historyDir))
            {
                string name = Path.GetFileName(dir);
                // One-off directories are checked before the .chat suffix, so such a tree is
                // counted only as OwnerOneOff.
                if (OwnerOneOffDirs.Contains(name))
                {
                    owner.Count++;
                    owner.Bytes += SumFilesRecursive(dir);
                    continue;
                }

                if (dir.EndsWith(ChatDirSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    // seg.Count counts chat directories, not files. Their .dat bytes are added
                    // below without touching the count.
                    seg.Count++;
                    foreach (var file in SafeEnumerateFiles(dir))
                    {
                        long len = SafeLength(file);
                        string ext = Path.GetExtension(file);

                        // Extension precedence: *.v3.bak and *.migrated
                        // carrying a '.dat' marker are retirement classes of
                        // migration leftovers, NOT live segments — checked
                        // before the '.dat' test so the classes stay disjoint.
                        if (ext.Equals(BakSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            bak.Add(len);            // seg-*.dat.v3.bak live here
                            continue;
                        }

                        if (ext.Equals(MigratedSuffix, StringComparison.OrdinalIgnoreCase))
                        {
                            migrated.Add(len);       // seg-*.dat.migrated live here
                            continue;
                        }

                        if (ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                        {
                            tmp.Add(len);
                            continue;
                        }

                        if (ext.Equals(".idx", StringComparison.OrdinalIgnoreCase))
                        {
                            idx.Add(len);
                            continue;
                        }

                        if (ext.Equals(DatMarker, StringComparison.OrdinalIgnoreCase))
                        {
                            // head.dat, segments and any other '.dat' file
                            // count as the segmented directory's weight.
                            seg.Bytes += len;
                            continue;
                        }

                        // Unclassified directory children are counted as Unknown.
                        unknown.Add(len);
                    }

                    // Subdirectories of a chat directory are counted as Unknown.
                    foreach (var sub in SafeEnumerateDirectories(dir))
                    {
                        // Each subdirectory counts as one Unknown item carrying all its nested
                        // bytes.
                        unknown.Count++;
                        unknown.Bytes += SumFilesRecursive(sub);
                    }

                    continue;
                }

                unknown.Count++;
                unknown.Bytes += SumFilesRecursive(dir);
            }
        }

        // GrandTotal.Count mixes file counts with directory counts, because seg, owner and some
        // unknown entries count directories.
        var grand = new Accumulator();
        grand.Absorb(live);
        grand.Absorb(seg);
        grand.Absorb(idx);
        grand.Absorb(bak);
        grand.Absorb(migrated);
        grand.Absorb(tmp);
        grand.Absorb(owner);
        grand.Absorb(unknown);

        return new StoreAccountingReport
        {
            LiveMonolith = live.ToStat(),
            LiveSegmentedDir = seg.ToStat(),
            SidecarIndex = idx.ToStat(),
            BackupGeneration = bak.ToStat(),
            MigratedRemnant = migrated.ToStat(),
            OrphanTemp = tmp.ToStat(),
            OwnerOneOff = owner.ToStat(),
            Unknown = unknown.ToStat(),
            GrandTotal = grand.ToStat(),
        };
    }

    /// Read-only listing of the history root's dated one-off copy dirs with
    /// their size and whether they may be deleted. Pure inquiry — no writes,
    /// no deletes.
    internal IReadOnlyList<OwnerOneOffDir> ListOwnerOneOffDirs()
    {
        var dirs = new List<OwnerOneOffDir>();
        if (!Directory.Exists(_historyDir))
            return dirs;

        foreach (var dir in SafeEnumerateDirectories(_historyDir))
        {
            string name = Path.GetFileName(dir);
            if (!OwnerOneOffDirs.Contains(name))
                continue;
            // The size is recursive and skips reparse points, as in Analyze.
            dirs.Add(new OwnerOneOffDir(
                dir,
                SumFilesRecursive(dir),
                DeletableOwnerOneOffDirs.Contains(name)));
        }

        return dirs;
    }

    /// <summary>
    /// Guarded sweep.
    /// Monolith remnants (seg-032.dat.bak / .migrated next to seg-032.chat)
    /// are grouped PER MONOLITH: a group's remnants are deleted only when that
    /// monolith loads fully live via ChatHistoryService.Load, or, for
    /// .migrated files beside a segmented head, when the replacement is
    /// verified. Segmented remnants named by no live segment list are deleted
    /// only when their chat loads fully live. Every delete is age-gated.
    /// </summary>
    public SweepResult SweepRemnants(bool apply, TimeSpan? maxAge = null, IReadOnlySet<string> restrictTo = null)
    {
        // restrictTo, when given, limits deletion to that exact set; every
        // other remnant is reported as skipped.
        var deleted = new List<string>();
        var skipped = new List<string>();
        long reclaimed = 0;

        if (!Directory.Exists(_historyDir))
            return new SweepResult { Deleted = deleted, Skipped = skipped, ReclaimedBytes = reclaimed, Applied = apply };

        // The cutoff is fixed once, so every file in this pass is judged against the same instant.
        DateTime cutoffUtc = DateTime.UtcNow - (maxAge ?? DefaultMaxAge);

        // The no-op follows from the gates, not from an early return. Without a service, LiveLoads
        // is false, the verdict is null and no live list is read.
        if (apply && _chatHistory == null)
            CoreDiagnostics.Log("HISTORY_SWEEP", "no ChatHistoryService supplied — sweep is a no-op (every liveness gate fails closed)");

        // ---- 1. Monolith remnants grouped by remnant base name ----
        var groups = new Dictionary<string, RemnantGroup>(StringComparer.OrdinalIgnoreCase);
        // Only the history root's own files are grouped here. Remnants inside .chat directories
        // are handled in step 2.
        foreach (var file in SafeEnumerateFiles(_historyDir))
        {
            if (!TryParseRemnant(Path.GetFileName(file), out string id, out bool isBak))
                continue;
            // Groups are keyed case-insensitively, so "A.dat.bak" and "a.dat.migrated" share one
            // group and one Load.
            if (!groups.TryGetValue(id, out var g))
                groups[id] = g = new RemnantGroup();
            (isBak ? g.Backups : g.Migrated).Add(file);
        }

        // Age-gated remnant delete; a dry run only records the candidate.
        void RemoveRemnant(string file, string chatId)
        {
            if (restrictTo != null && !restrictTo.Contains(file))
            {
                skipped.Add(file);
                return;
            }

            var stamp = TryLastWriteUtc(file);
            // The cutoff is exclusive. With the 30-day default, a file written 29 days ago is kept
            // and one written 31 days ago is a candidate. An unreadable time also keeps the file.
            if (stamp is null || stamp >= cutoffUtc)
            {
                skipped.Add(file);
                return;
            }

            long len = SafeLength(file);
            // A dry run still lists the file as deleted and adds its size, so Deleted and
            // ReclaimedBytes describe what an applied run would remove.
            if (!apply)
            {
                deleted.Add(file);
                reclaimed += len;
                return;
            }
            try
            {
                File.Delete(file);
                // Recorded only after File.Delete returns, so a failed delete is reported as
                // skipped and not reclaimed.
                deleted.Add(file);
                reclaimed += len;
                CoreDiagnostics.Log("HISTORY_SWEEP", $"deleted remnant {Path.GetFileName(file)} ({len} bytes, chat {chatId})");
            }
            catch (Exception ex)
            {
                skipped.Add(file);
                CoreDiagnostics.Log("HISTORY_SWEEP", $"FAILED to delete {Path.GetFileName(file)}: {ex.Message}");
            }
        }

        foreach (var (id, g) in groups)
        {
            bool? liveLoads = null;
            // Load runs at most once per group, and only when a remnant actually needs the live
            // gate. A null result or a missing service counts as not live, so the group keeps its
            // files.
            bool LiveLoads() => liveLoads ??= _chatHistory?.Load(id) is { IsPartial: false };
            bool hasHead = File.Exists(Path.Combine(_historyDir, id + ChatDirSuffix, HeadFileName));

            // Newest .v3.bak is the retained pre-migration generation (one per
            // remnant name by construction, defensive against future copies).
            string newestBak = null;
            DateTime newestBakStamp = DateTime.MinValue;
            foreach (var bak in g.Backups)
            {
                // A backup whose write time cannot be read counts as newest, so it is the one kept
                // rather than a dated one.
                var stamp = TryLastWriteUtc(bak) ?? DateTime.MaxValue;
                if (newestBak == null || stamp > newestBakStamp)
                {
                    newestBak = bak;
                    newestBakStamp = stamp;
                }
            }
            if (newestBak != null)
                skipped.Add(newestBak);

            // Non-newest .v3.bak remnants: retirement guarded by
            // ".dat loads fully live".
            var delBaks = g.Backups.Where(bak => !string.Equals(bak, newestBak, StringComparison.OrdinalIgnoreCase)).ToList();
            // Short-circuit order matters: a group with only one backup never triggers a Load.
            if (delBaks.Count > 0 && LiveLoads())
            {
                foreach (var file in delBaks)
                    RemoveRemnant(file, id);
            }
            else
            {
                skipped.AddRange(delBaks);
            }

            // .migrated: without a segmented head the live-load guard decides;
            // beside a head.dat the replacement must be verified as matching.
            foreach (var file in g.Migrated)
            {
                // The restriction is checked before the live gate or verification, so an excluded
                // file never causes a Load or a verify call.
                if (restrictTo != null && !restrictTo.Contains(file))
                {
                    skipped.Add(file);
                    continue;
                }

                if (!hasHead)
                {
                    if (LiveLoads())
                    {
                        RemoveRemnant(file, id);
                    }
                    else
                    {
                        skipped.Add(file);
                        CoreDiagnostics.Log("HISTORY_SWEEP",
                            $"kept remnant {Path.GetFileName(file)} ({SafeLength(file)} bytes, chat {id}): live monolith does not load");
                    }
                    continue;
                }

                // A null verdict means no service, and the file is kept. Only Matched releases it
                // to the age gate.
                var verdict = _chatHistory?.VerifyMigratedReplacement(id, file);
                if (verdict == MigratedVerdict.Matched)
                {
                    RemoveRemnant(file, id);
                }
                else
                {
                    skipped.Add(file);
                    CoreDiagnostics.Log("HISTORY_SWEEP",
                        $"kept remnant {Path.GetFileName(file)} ({SafeLength(file)} bytes, chat {id}): {verdict?.ToString() ?? "no ChatHistoryService"}");
                }
            }
        }

        // ---- 2. Segmented remnants named by no live manifest ----
        foreach (var chatDir in SafeEnumerateDirectories(_historyDir))
        {
            string dirName = Path.GetFileName(chatDir);
            // One-off directories are excluded even if their name ends in ".chat".
            if (OwnerOneOffDirs.Contains(dirName) || !chatDir.EndsWith(ChatDirSuffix, StringComparison.OrdinalIgnoreCase))
                continue;

            // "abc.chat" gives chat id "abc".
            string chatId = dirName[..^ChatDirSuffix.Length];
            // null = no service or no readable segment list: the chat is
            // left untouched.
            var liveList = _chatHistory?.TryReadLiveSegmentNames(chatId);
            // A null list means no service or an unreadable list, and the whole directory is
            // skipped without being reported.
            if (liveList == null)
                continue;
            // Live names are matched case-insensitively, like every other name test here.
            var liveSegments = new HashSet<string>(liveList, StringComparer.OrdinalIgnoreCase);

            var candidates = SafeEnumerateFiles(chatDir)
                .Where(f => IsSegmentedSweepEligible(Path.GetFileName(f), liveSegments))
                .ToList();
            // Manifest-driven restriction: members outside it are reported
            // kept (never touched).
            if (restrictTo != null)
            {
                foreach (var f in candidates.Where(f => !restrictTo.Contains(f)))
                    skipped.Add(f);
                candidates = candidates.Where(restrictTo.Contains).ToList();
            }
            // Load is only paid for a chat that has at least one candidate left after restriction.
            if (candidates.Count == 0)
                continue;

            // Same loads-live gate as the monolith classes: a chat that does
            // not load fully keeps every file.
            var liveEntry = _chatHistory?.Load(chatId);
            // A chat that does not load fully keeps every candidate, whatever its age.
            if (liveEntry == null || liveEntry.IsPartial)
            {
                skipped.AddRange(candidates);
                continue;
            }

            foreach (var file in candidates)
            {
                // Unresolvable or recent files are kept.
                var stamp = TryLastWriteUtc(file);
                if (stamp is null || stamp >= cutoffUtc)
                {
                    skipped.Add(file);
                    continue;
                }

                long len = SafeLength(file);
                if (!apply)
                {
                    deleted.Add(file);
                    reclaimed += len;
                    continue;
                }
                try
                {
                    File.Delete(file);
                    deleted.Add(file);
                    reclaimed += len;
                    CoreDiagnostics.Log("HISTORY_SWEEP", $"deleted segmented remnant {dirName}/{Path.GetFileName(file)} ({len} bytes, chat {chatId})");
                }
                catch (Exception ex)
                {
                    skipped.Add(file);
                    CoreDiagnostics.Log("HISTORY_SWEEP", $"FAILED to delete {dirName}/{Path.GetFileName(file)}: {ex.Message}");
                }
            }
        }

        return new SweepResult { Deleted = deleted, Skipped = skipped, ReclaimedBytes = reclaimed, Applied = apply };
    }

    /// <summary>
    /// ONE-WAY oversized-monolith conversion.
    /// Delegates to <see cref="ChatHistoryService.ConvertOversizedMonoliths"/>, the
    /// single write authority.
    /// </summary>
    public MonolithConversionResult ConvertOversizedMonoliths(bool apply)
    {
        if (_chatHistory == null)
        {
            CoreDiagnostics.Log("HISTORY_CONVERT", "no ChatHistoryService supplied — conversion is a no-op (no store authority)");
            // With no service, nothing is converted, and the result only echoes the apply flag.
            return new MonolithConversionResult { Applied = apply };
        }
        return _chatHistory.ConvertOversizedMonoliths(apply);
    }

    // ---------------------------------------------------------- classification

    private static bool IsSegmentedSweepEligible(string fileName, HashSet<string> liveSegments)
    {
        string ext = Path.GetExtension(fileName);
        // .bak and .migrated files inside a chat directory are eligible whatever the live list
        // says. Only .dat files are checked against it.
        if (ext.Equals(BakSuffix, StringComparison.OrdinalIgnoreCase))
            return true;
        if (ext.Equals(MigratedSuffix, StringComparison.OrdinalIgnoreCase))
            return true;
        // head.dat never qualifies because it is not a seg-<digits> name. "seg-007.dat" qualifies
        // only when the live list does not name it.
        return ext.Equals(DatMarker, StringComparison.OrdinalIgnoreCase)
            && IsSegmentFileName(fileName)
            && !liveSegments.Contains(fileName);
    }

    // Canonical segment name: seg-<digits>.dat
    private static bool IsSegmentFileName(string fileName)
    {
        if (!fileName.StartsWith("seg-", StringComparison.OrdinalIgnoreCase))
            return false;
        if (!fileName.EndsWith(DatMarker, StringComparison.OrdinalIgnoreCase))
            return false;

        // "seg-032.dat" yields "032". "seg-.dat" yields an empty string and is rejected.
        string digits = fileName["seg-".Length..^DatMarker.Length];
        // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
        return digits.Length > 0 && digits.All(char.IsDigit);
    }

    private static bool TryParseRemnant(string fileName, out string id, out bool isBak)
    {
        id = string.Empty;
        isBak = false;

        string ext = Path.GetExtension(fileName);
        if (ext.Equals(BakSuffix, StringComparison.OrdinalIgnoreCase))
            isBak = true;
        else if (ext.Equals(MigratedSuffix, StringComparison.OrdinalIgnoreCase))
            isBak = false;
        else
            return false;

        // For "seg-032.dat.v3.bak", the extension is ".bak" and the base is "seg-032.dat.v3". The
        // first ".dat" sits at 7, giving id "seg-032".
        string baseName = fileName[..^ext.Length];
        // The first ".dat" wins, so everything after it, such as ".v3", is ignored for grouping.
        int datIdx = baseName.IndexOf(DatMarker, StringComparison.OrdinalIgnoreCase);
        // -1 means no ".dat" marker. 0 means the name starts with it and would leave no id.
        if (datIdx <= 0)
            return false;

        string candidate = baseName[..datIdx];
        // Defensive id shape (file-name safe, bounded): a hostile name never
        // reaches the Load veto or the log line as a traversal-shaped string.
        if (candidate.Length == 0 || candidate.Length >= 256 ||
            !candidate.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
            return false;

        id = candidate;
        return true;
    }

    private static DateTime? TryLastWriteUtc(string path)
    {
        try { return File.GetLastWriteTimeUtc(path); }
        catch { return null; }
    }

    private static void ClassifyFile(string file, Accumulator live, Accumulator idx, Accumulator bak, Accumulator migrated, Accumulator tmp, Accumulator unknown)
    {
        long len = SafeLength(file);
        string ext = Path.GetExtension(file);

        // At the root, .dat and .json files both count as live monoliths.
        if (ext.Equals(DatMarker, StringComparison.OrdinalIgnoreCase))
        { live.Add(len); return; }

        if (ext.Equals(".json", StringComparison.OrdinalIgnoreCase))
        { live.Add(len); return; }

        if (ext.Equals(".idx", StringComparison.OrdinalIgnoreCase))
        { idx.Add(len); return; }

        if (ext.Equals(BakSuffix, StringComparison.OrdinalIgnoreCase))
        { bak.Add(len); return; }

        if (ext.Equals(MigratedSuffix, StringComparison.OrdinalIgnoreCase))
        { migrated.Add(len); return; }

        if (ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
        { tmp.Add(len); return; }

        unknown.Add(len);
    }

    private static long SumFilesRecursive(string dir)
    {
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            IgnoreInaccessible = true,
            MatchType = MatchType.Win32,
        };

        long total = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", options))
                total += SafeLength(file);
        }
        catch { /* unreadable subtree: partial total */ }

        return total;
    }

    private static long SafeLength(string path)
    {
        // An unreadable or vanished file counts as 0 bytes.
        try { return new FileInfo(path).Length; }
        catch { return 0; }
    }

    private static IEnumerable<string> SafeEnumerateFiles(string dir)
    {
        try { return Directory.EnumerateFiles(dir); }
        catch { return Array.Empty<string>(); }
    }

    private static IEnumerable<string> SafeEnumerateDirectories(string dir)
    {
        try { return Directory.EnumerateDirectories(dir); }
        catch { return Array.Empty<string>(); }
    }

    // Monolith remnants of one chat, grouped by remnant base name.
    private sealed class RemnantGroup
    {
        public readonly List<string> Backups = new();
        public readonly List<string> Migrated = new();
    }

    /// <summary>
    /// A running count and byte total for one file class. Absorb adds another class into a total.
    /// </summary>
    private sealed class Accumulator
    {
        public int Count;
        public long Bytes;
        public void Add(long bytes) { Count++; Bytes += bytes; }
        public void Absorb(Accumulator other) { Count += other.Count; Bytes += other.Bytes; }
        public StoreClassStat ToStat() => new(Count, Bytes);
    }
}
