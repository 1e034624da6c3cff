/*
 * Keeps bug tickets as one JSON file per ticket in the project's .qa/bugs folder, with ids of the
 * form BUG- followed by at least three digits. A single lock per instance covers the file work:
 * public methods take it and then call GetUnsafe and Save, so the read-change-write steps in
 * AddFixAttempt and SetStatus run under one hold. New ids come from the highest existing number
 * plus one. Each write goes to a temp file that is then moved into place. GetByStatus,
 * GetOpenCount and HasStuckBugs filter the result of GetAll.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.Services;

public partial class QaBugRegistryService
{
    /// <summary>
    /// GetUnsafe and Save take no lock themselves; every caller shown here calls them inside this
    /// lock.
    /// </summary>
    private readonly object _lock = new();

    private static string BugsDir(string projectPath)
    {
        string result = Path.GetFullPath(Path.Combine(projectPath, ".qa", "bugs"));
        string normalizedProject = Path.GetFullPath(projectPath);
        // This is a case-insensitive prefix check that the resolved folder still lies under the
        // fully resolved project path.
        if (!result.StartsWith(normalizedProject, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Invalid project path");
        return result;
    }

    private static string BugFilePath(string projectPath, string bugId)
    {
        // The id is checked before any path is built, and the resolved file path is then checked
        // again against the bugs folder.
        if (!IsValidBugId(bugId))
            throw new ArgumentException($"Invalid bug ID: {bugId}");
        string dir = BugsDir(projectPath);
        string result = Path.GetFullPath(Path.Combine(dir, $"{bugId}.json"));
        if (!result.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException($"Invalid bug ID: {bugId}");
        return result;
    }

    public List<BugTicket> GetAll(string projectPath)
    {
        lock (_lock)
        {
            string dir = BugsDir(projectPath);
            // A missing folder means no tickets exist yet, so an empty list comes back instead of
            // an exception.
            if (!Directory.Exists(dir)) return [];

            var bugs = new List<BugTicket>();
            foreach (string file in Directory.GetFiles(dir, "BUG-*.json"))
            {
                try
                {
                    string json = File.ReadAllText(file);
                    var ticket = JsonSerializer.Deserialize<BugTicket>(json, JsonDefaults.ReadOptions);
                    if (ticket != null) bugs.Add(ticket);
                }
                catch (Exception ex)
                {
                    // A file that cannot be read or parsed is logged and skipped, so one bad file
                    // does not hide the rest.
                    DiagnosticLogger.Log("QaBugRegistry", $"Failed to read {file}: {ex.Message}");
                }
            }

            // Tickets sort by number, not by text, so BUG-1000 follows BUG-999. Ids that fail to
            // parse sort as 0, ahead of all others.
            return bugs.OrderBy(b => int.TryParse((b.Id ?? "").Replace("BUG-", ""), out int n) ? n : 0).ToList();
        }
    }

    public BugTicket? Get(string projectPath, string bugId)
    {
        lock (_lock) return GetUnsafe(projectPath, bugId);
    }

    private BugTicket? GetUnsafe(string projectPath, string bugId)
    {
        // An invalid id gives null here, whereas BugFilePath would throw.
        if (!IsValidBugId(bugId)) return null;
        string filePath = BugFilePath(projectPath, bugId);
        if (!File.Exists(filePath)) return null;
        try
        {
            string json = File.ReadAllText(filePath);
            return JsonSerializer.Deserialize<BugTicket>(json, JsonDefaults.ReadOptions);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("QaBugRegistry", $"Failed to read {bugId}: {ex.Message}");
            // A parse or read failure looks the same to callers as a missing ticket.
            return null;
        }
    }

    public BugTicket Create(string projectPath, BugTicket template)
    {
        lock (_lock)
        {
            string dir = BugsDir(projectPath);
            Directory.CreateDirectory(dir);

            // The id is picked inside the lock, so two Create calls on this instance cannot claim
            // the same number. For example, existing BUG-001 and BUG-007 give BUG-008.
            string nextId = GetNextId(dir);
            // The caller's template object is changed in place and becomes the returned, stored
            // ticket.
            template.Id = nextId;
            // A FoundDate set by the caller is kept; only the default value is replaced with the
            // current UTC time.
            if (template.FoundDate == default)
                template.FoundDate = DateTime.UtcNow;
            Save(projectPath, template);
            return template;
        }
    }

    public bool Update(string projectPath, BugTicket bug)
    {
        if (!IsValidBugId(bug.Id)) return false;
        lock (_lock)
        {
            string filePath = BugFilePath(projectPath, bug.Id);
            // Update only overwrites an existing ticket; a missing file returns false rather than
            // creating one.
            if (!File.Exists(filePath)) return false;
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

            // Numbering is 1-based from the count before adding, so two earlier attempts make this
            // one attempt 3.
            attempt.Attempt = bug.FixAttempts.Count + 1;
            attempt.Date = DateTime.UtcNow;
            bug.FixAttempts.Add(attempt);

            // Tickets loaded without cycle-detection data get it created here before it is used.
            bug.CycleDetection ??= new BugCycleDetection();
            bug.CycleDetection.RepeatedHypotheses ??= new List<string>();
            bug.CycleDetection.TotalAttempts = bug.FixAttempts.Count;

            // Hypotheses match after lowercasing and trimming, so "Race condition " equals "race
            // condition". The count includes the current attempt, so a value above 1 means the
            // hypothesis was tried before.
            string hypothesisLower = (attempt.Hypothesis ?? "").ToLowerInvariant().Trim();
            var sameHypothesis = bug.FixAttempts.Count(a =>
                (a.Hypothesis ?? "").ToLowerInvariant().Trim() == hypothesisLower);
            if (sameHypothesis > 1 && !bug.CycleDetection.RepeatedHypotheses.Contains(attempt.Hypothesis ?? "", StringComparer.OrdinalIgnoreCase))
                bug.CycleDetection.RepeatedHypotheses.Add(attempt.Hypothesis ?? "");

            // The ticket is stuck once there are three or more attempts and none has the exact
            // result "FIXED". For example, FAILED, FAILED, PARTIAL is stuck, but any one FIXED
            // clears the flag.
            bug.CycleDetection.IsStuck = bug.FixAttempts.Count >= 3 &&
                bug.FixAttempts.All(a => a.Result != "FIXED");

            // Only the exact string "FIXED" moves the ticket to Retesting; any other result, null
            // included, sets Fixing.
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
        return GetAll(projectPath).Where(b => b.Status == status).ToList();
    }

    public int GetOpenCount(string projectPath)
    {
        // Only these five statuses count as open; every other status is excluded.
        return GetAll(projectPath).Count(b => b.Status is BugStatus.Found or BugStatus.Triaging
            or BugStatus.Fixing or BugStatus.Retesting or BugStatus.Returned);
    }

    public bool HasStuckBugs(string projectPath)
    {
        // A ticket without cycle-detection data counts as not stuck.
        return GetAll(projectPath).Any(b => b.CycleDetection?.IsStuck == true);
    }

    private void Save(string projectPath, BugTicket bug)
    {
        // Unlike the read paths, Save throws on an invalid id instead of returning quietly.
        if (!IsValidBugId(bug.Id))
            throw new ArgumentException($"Invalid bug ID: {bug.Id}");
        string dir = BugsDir(projectPath);
        Directory.CreateDirectory(dir);
        string filePath = BugFilePath(projectPath, bug.Id);
        string tmpPath = filePath + ".tmp";
        string json = JsonSerializer.Serialize(bug, JsonDefaults.Options);
        File.WriteAllText(tmpPath, json);
        // The whole JSON is written to the temp file before the move, so a write that stops
        // part-way leaves the earlier ticket file in place rather than a half-written one.
        File.Move(tmpPath, filePath, overwrite: true);
    }

    private static string GetNextId(string bugsDir)
    {
        int maxNum = 0;
        if (Directory.Exists(bugsDir))
        {
            foreach (string file in Directory.GetFiles(bugsDir, "BUG-*.json"))
            {
                string name = Path.GetFileNameWithoutExtension(file);
                // Files that match the glob but not the regex, such as BUG-1 or BUG-abc, are
                // ignored for numbering.
                Match m = BugIdRegex().Match(name);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int n) && n > maxNum)
                    maxNum = n;
            }
        }
        // D3 pads to at least three digits: a maximum of 7 gives BUG-008, and 999 gives BUG-1000,
        // which the regex still accepts.
        return $"BUG-{maxNum + 1:D3}";
    }

    private static bool IsValidBugId(string? id)
        => id is not null && BugIdRegex().IsMatch(id);

    [GeneratedRegex(@"^BUG-(\d{3,})$")]
    private static partial Regex BugIdRegex();
}
