/*
 * Stores bug tickets as one JSON file per ticket, named "BUG-<number>.json", in a ".qa/bugs"
 * folder under the given project path. Every public read or write takes one instance lock.
 * AddFixAttempt and SetStatus read through GetUnsafe, so the read and the following Save happen
 * under one hold of that lock. Create picks the next number by scanning the files already there.
 * Save writes each ticket to a temporary file and then moves it over the target. GetByStatus,
 * GetOpenCount and HasStuckBugs reread the whole folder through GetAll on each call.
 */
using System.IO;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.Services;

public partial class QaBugRegistryService
{
    /// <summary>
    /// Shared by the public methods of one instance only; it does not coordinate separate instances
    /// or processes.
    /// </summary>
    private readonly object _lock = new();

    private static string BugsDir(string projectPath)
    {
        var dir = Path.GetFullPath(Path.Combine(projectPath, ".qa", "bugs"));
        var normalized = Path.GetFullPath(projectPath);
        // Throws for a project path whose combined bugs folder does not start with the project
        // path's own full form; the comparison ignores case.
        if (!dir.StartsWith(normalized, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid project path");
        return dir;
    }

    private static string BugFilePath(string projectPath, string bugId)
    {
        // The pattern allows only "BUG-" followed by three or more digits, so the file name cannot
        // hold path separators. The prefix check below repeats the containment test against the
        // bugs folder.
        if (!IsValidBugId(bugId))
            throw new ArgumentException("Invalid bug ID: " + bugId);
        var dir = BugsDir(projectPath);
        var path = Path.GetFullPath(Path.Combine(dir, $"{bugId}.json"));
        if (!path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid bug ID: " + bugId);
        return path;
    }

    public List<BugTicket> GetAll(string projectPath)
    {
        lock (_lock)
        {
            var dir = BugsDir(projectPath);
            if (!Directory.Exists(dir))
                return [];

            var bugs = new List<BugTicket>();
            // A file that matches the pattern but fails to read or parse is logged and skipped, so
            // one bad file does not fail the whole listing.
            foreach (var file in Directory.GetFiles(dir, "BUG-*.json"))
            {
                try
                {
                    var json = File.ReadAllText(file);
                    var bug = JsonSerializer.Deserialize<BugTicket>(json, JsonDefaults.ReadOptions);
                    if (bug != null) bugs.Add(bug);
                }
                catch (Exception ex)
                {
                    DiagnosticLogger.Log("QaBugRegistry", $"Failed to read {file}: {ex.Message}");
                }
            }

            // Sorts numerically by the digits after "BUG-", so BUG-010 follows BUG-009 and
            // BUG-1000 follows BUG-999. An Id that does not parse sorts as 0.
            return [.. bugs.OrderBy(b => { int.TryParse(b.Id.Replace("BUG-", ""), out var n); return n; })];
        }
    }

    public BugTicket? Get(string projectPath, string bugId)
    {
        lock (_lock)
        {
            return GetUnsafe(projectPath, bugId);
        }
    }

    private BugTicket? GetUnsafe(string projectPath, string bugId)
    {
        // Returns null for a malformed id instead of reaching the exception BugFilePath would
        // throw.
        if (!IsValidBugId(bugId))
            return null;
        var filePath = BugFilePath(projectPath, bugId);
        if (!File.Exists(filePath))
            return null;

        try
        {
            var json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<BugTicket>(json, JsonDefaults.ReadOptions);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("QaBugRegistry", $"Failed to read {bugId}: {ex.Message}");
            return null;
        }
    }

    public BugTicket Create(string projectPath, BugTicket template)
    {
        lock (_lock)
        {
            var bugsDir = BugsDir(projectPath);
            Directory.CreateDirectory(bugsDir);

            // For example, files BUG-001 and BUG-007 give BUG-008, and the gaps are not reused.
            // The number comes from files on disk, so the scan and the Save must run under the
            // same lock.
            var nextId = GetNextId(bugsDir);
            template.Id = nextId;

            // A caller-supplied date is kept; only the default DateTime is replaced with the
            // current UTC time.
            if (template.FoundDate == default)
                template.FoundDate = DateTime.UtcNow;

            Save(projectPath, template);
            return template;
        }
    }

    public bool Update(string projectPath, BugTicket bug)
    {
        if (!IsValidBugId(bug.Id))
            return false;
        lock (_lock)
        {
            var filePath = BugFilePath(projectPath, bug.Id);
            // Update only overwrites a ticket that already exists and never creates one, so new
            // ids come only from Create.
            if (!File.Exists(filePath))
                return false;

            Save(projectPath, bug);
            return true;
        }
    }

    public BugTicket? AddFixAttempt(string projectPath, string bugId, BugFixAttempt attempt)
    {
        lock (_lock)
        {
            var bug = GetUnsafe(projectPath, bugId);
            if (bug == null) return null;

            // The number is the count before adding plus one; for example, two earlier attempts
            // give 3.
            attempt.Attempt = bug.FixAttempts.Count + 1;
            attempt.Date = DateTime.UtcNow;
            bug.FixAttempts.Add(attempt);
            bug.CycleDetection ??= new BugCycleDetection();
            bug.CycleDetection.TotalAttempts = bug.FixAttempts.Count;

            var hypothesisLower = attempt.Hypothesis.ToLowerInvariant().Trim();
            // The comparison ignores case and surrounding whitespace. The count includes the new
            // attempt, so a value above 1 means an earlier match exists. The newest casing is
            // recorded, and only once.
            var repeatedCount = bug.FixAttempts.Count(a => a.Hypothesis.ToLowerInvariant().Trim() == hypothesisLower);
            if (repeatedCount > 1 && !bug.CycleDetection.RepeatedHypotheses.Contains(attempt.Hypothesis, StringComparer.OrdinalIgnoreCase))
                bug.CycleDetection.RepeatedHypotheses.Add(attempt.Hypothesis);

            // Stuck means at least three attempts and none with a Result of exactly "FIXED". The
            // flag is recomputed on every call, but it stays set after a later FIXED attempt,
            // because that attempt does not undo the three earlier non-FIXED ones.
            bug.CycleDetection.IsStuck = bug.FixAttempts.Count >= 3 &&
                                          bug.FixAttempts.All(a => a.Result != "FIXED");

            // Any result other than "FIXED" moves the bug to Fixing, whatever its previous status
            // was.
            if (attempt.Result == "FIXED")
                bug.Status = BugStatus.Retesting;
            else
                bug.Status = BugStatus.Fixing;

            Save(projectPath, bug);
            return bug;
        }
    }

    public bool SetStatus(string projectPath, string bugId, BugStatus newStatus)
    {
        lock (_lock)
        {
            var bug = GetUnsafe(projectPath, bugId);
            if (bug == null) return false;

            bug.Status = newStatus;
            Save(projectPath, bug);
            return true;
        }
    }

    public List<BugTicket> GetByStatus(string projectPath, BugStatus status)
    {
        return [.. GetAll(projectPath).Where(b => b.Status == status)];
    }

    public int GetOpenCount(string projectPath)
    {
        // Counts Open, Assigned, Investigating, Fixing and Returned; Retesting and every other
        // status are left out.
        return GetAll(projectPath).Count(b =>
            b.Status is BugStatus.Open or BugStatus.Assigned or BugStatus.Investigating or BugStatus.Fixing or BugStatus.Returned);
    }

    public bool HasStuckBugs(string projectPath)
    {
        return GetAll(projectPath).Any(b => b.CycleDetection?.IsStuck == true);
    }

    private void Save(string projectPath, BugTicket bug)
    {
        if (!IsValidBugId(bug.Id))
            throw new ArgumentException("Invalid bug ID: " + bug.Id);

        var bugsDir = BugsDir(projectPath);
        Directory.CreateDirectory(bugsDir);
        var filePath = BugFilePath(projectPath, bug.Id);
        var tempPath = filePath + ".tmp";
        var json = JsonSerializer.Serialize(bug, JsonDefaults.Options);
        // Writing to ".tmp" first and then moving with overwrite replaces the target in one step,
        // rather than leaving it half-written if the write fails.
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, filePath, overwrite: true);
    }

    private static string GetNextId(string bugsDir)
    {
        var maxNum = 0;
        if (Directory.Exists(bugsDir))
        {
            foreach (var file in Directory.GetFiles(bugsDir, "BUG-*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var match = BugIdRegex().Match(name);
                if (match.Success && int.TryParse(match.Groups[1].Value, out var n) && n > maxNum)
                    maxNum = n;
            }
        }
        // D3 pads to at least three digits: 7 becomes "BUG-007" and 1000 becomes "BUG-1000", which
        // still matches the \d{3,} pattern. An empty or missing folder gives BUG-001.
        return $"BUG-{maxNum + 1:D3}";
    }

    private static bool IsValidBugId(string id) => BugIdRegex().IsMatch(id);

    [System.Text.RegularExpressions.GeneratedRegex(@"^BUG-(\d{3,})$")]
    private static partial System.Text.RegularExpressions.Regex BugIdRegex();
}
