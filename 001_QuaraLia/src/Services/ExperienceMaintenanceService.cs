using System.IO;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Experience;

namespace QuaraLia.Services;

/// <summary>
/// Runs the Analyzer Claude as a MAINTENANCE pass over the experience
/// library (Toolbox and Files tabs): rewrite garbled cases, split
/// multi-section cases, merge near-duplicates, delete junk (e.g.
/// "Rules: 0"). The Analyzer reads the corpus itself with its Read/
/// Glob/Grep tools and proposes structured actions; the writing logic
/// is UI-independent and lives in
/// <see cref="ExperienceMaintenanceWriter"/> in Core so it is testable.
///
/// Security: tool control-requests are gated by path
/// scope — Read/Glob/Grep only within the experience-library
/// directory — all other tools are denied.
/// </summary>
public class ExperienceMaintenanceService : IDisposable
{
    // ── State ────────────────────────────────────────────────────

    private readonly StringBuilder _responseBuilder = new();
    private readonly object _builderLock = new();
    private ClaudeCliService? _analyzerCli;
    /// <summary>
    /// volatile because IsActive reads this without taking the lock.
    /// </summary>
    private volatile bool _isActive = false;
    private Action? _unsubscribeAll;
    private string? _claudeExePath;
    private string? _workingDirectory;

    /// <summary>
    /// This is a snapshot only. It can change right after being read.
    /// </summary>
    public bool IsActive => _isActive;

    // ── Events ───────────────────────────────────────────────────

    public event Action<string>? OnTextDelta;
    public event Action<MaintenanceResult>? OnCompleted;
    public event Action<string>? OnError;
    public event Action? OnAuthenticationError;

    /// <summary>
    /// Clears all subscribers, so no caller is notified by a pass that is still running.
    /// </summary>
    public void DetachEvents()
    {
        OnTextDelta = null;
        OnCompleted = null;
        OnError = null;
        OnAuthenticationError = null;
    }

    // ── Configuration ────────────────────────────────────────────

    public void Configure(string? claudeExePath, string? workingDirectory)
    {
        _claudeExePath = claudeExePath;
        _workingDirectory = workingDirectory;
    }

    /// <summary>
    /// Start a maintenance pass. The caller supplies the portable
    /// snapshots of the library (all cases, rules, index and the
    /// similarity report); the Analyzer can also read the existing
    /// case files itself before rewriting.
    /// </summary>
    public void StartMaintenance(
        string allCasesContent,
        string rulesContent,
        string indexJson,
        string similarityReport)
    {
        bool workingDirMissing = false;
        lock (_builderLock)
        {
            // Single-flight guard: skip entirely when busy.
            if (_isActive) return;

            // _isActive stays false on this path, so a later call can retry once a directory is
            // configured.
            if (string.IsNullOrEmpty(_workingDirectory))
                workingDirMissing = true;
            else
            {
                _isActive = true;
                _responseBuilder.Clear();
                _analyzerCli = CreateCliService();
            }
        }
        if (workingDirMissing)
        {
            // The event is raised outside the lock so subscribers cannot deadlock against the
            // service.
            OnError?.Invoke("Maintenance: working directory not configured");
            return;
        }

        string prompt = BuildMaintenancePrompt(
            allCasesContent, rulesContent, indexJson, similarityReport);
        SendToAnalyzer(prompt);
    }

    public void Stop()
    {
        ClaudeCliService? cli;
        Action? unsubscribe;
        lock (_builderLock)
        {
            _isActive = false;
            cli = _analyzerCli;
            _analyzerCli = null;
            unsubscribe = _unsubscribeAll;
            _unsubscribeAll = null;
        }
        cli?.StopSession();
        unsubscribe?.Invoke();
    }

    public void Dispose() => Stop();

    // ── CLI plumbing ─────────────────────────────────────────────

    private ClaudeCliService CreateCliService()
    {
        // Falls back to "claude" when no executable path was configured.
        return new ClaudeCliService
        {
            ClaudeExePath = _claudeExePath ?? "claude",
            WorkingDirectory = _workingDirectory
        };
    }

    private void SendToAnalyzer(string prompt)
    {
        ClaudeCliService? cli;
        lock (_builderLock)
        {
            cli = _analyzerCli;
            // Stop may have cleared the CLI between StartMaintenance and here. Resetting _isActive
            // lets a new pass start.
            if (cli == null) _isActive = false;
        }
        if (cli == null)
        {
            OnError?.Invoke("Analyzer CLI was unexpectedly null");
            return;
        }

        Action<string>? textHandler = null;
        Action<QuaraLia.Core.Models.ResultData>? completedHandler = null;
        Action<string>? errorHandler = null;
        Action<string, string, string, JsonElement>? controlHandler = null;
        Action? authErrorHandler = null;
        var unsubscribed = 0;
        Action unsubscribe = () =>
        {
            // CompareExchange makes detaching run once, even when completion, error and Stop race
            // each other.
            if (Interlocked.CompareExchange(ref unsubscribed, 1, 0) != 0) return;
            cli.OnTextDelta -= textHandler;
            cli.OnCompleted -= completedHandler;
            cli.OnError -= errorHandler;
            cli.OnControlRequest -= controlHandler;
            cli.OnAuthenticationError -= authErrorHandler;
            lock (_builderLock) _unsubscribeAll = null;
        };
        // The unsubscribe action is published before any handler is attached, so a Stop arriving
        // mid-setup can still detach them.
        lock (_builderLock)
        {
            _unsubscribeAll = unsubscribe;
        }

        textHandler = text => { lock (_builderLock) _responseBuilder.Append(text); OnTextDelta?.Invoke(text); };
        completedHandler = result =>
        {
            // Handlers are detached before the buffer snapshot so no late delta is appended after
            // fullText is taken.
            unsubscribe();
            string fullText;
            ClaudeCliService? analyzer;
            lock (_builderLock)
            {
                // Single-flight: claim terminal state.
                if (!_isActive) return;
                fullText = _responseBuilder.ToString();
                _isActive = false;
                analyzer = _analyzerCli;
                _analyzerCli = null;
            }
            // StopSession runs outside the lock. A failure is only logged, so the parsed actions
            // are still applied and reported.
            try { analyzer?.StopSession(); }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            { DiagnosticLogger.Log("EXPERIENCE_MAINTENANCE", ex.Message); }

            var maintenanceResult = ProcessOutput(fullText);

            // Actions are written to disk before OnCompleted fires, so listeners see the updated
            // library.
            if (maintenanceResult.HasActions)
                ApplyActions(maintenanceResult.Actions);

            OnCompleted?.Invoke(maintenanceResult);
        };
        errorHandler = error =>
        {
            unsubscribe();
            ClaudeCliService? analyzer;
            lock (_builderLock)
            {
                // Stop or completion already claimed the terminal state, so no error is reported.
                if (!_isActive) return;
                _isActive = false;
                analyzer = _analyzerCli;
                _analyzerCli = null;
            }
            try { analyzer?.StopSession(); }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            { DiagnosticLogger.Log("EXPERIENCE_MAINTENANCE", ex.Message); }

            OnError?.Invoke("Maintenance: " + error);
        };

        // Path-scope gate for tool control-requests: Read/Glob/Grep only,
        // and only within the experience-library directory. Everything
        // else (Write/Edit/Bash/...) is denied — the Analyzer proposes
        // changes via the maintenance JSON; the app applies them.
        var safeRoot = Path.GetFullPath(_workingDirectory!).TrimEnd(Path.DirectorySeparatorChar)
                       + Path.DirectorySeparatorChar;
        // Only Read, Glob and Grep can ever be allowed; every other tool gets "deny". The trailing
        // separator on safeRoot keeps a sibling such as "lib2" from passing a prefix test meant
        // for "lib".
        controlHandler = (requestId, toolName, toolUseId, input) =>
        {
            bool allowed = toolName is "Read" or "Glob" or "Grep";
            if (allowed)
            {
                string pathKey = toolName == "Read" ? "file_path" : "path";
                if (input.TryGetProperty(pathKey, out var pathProp))
                {
                    var p = pathProp.GetString();
                    if (p != null)
                    {
                        try
                        {
                            // GetFullPath resolves ".." segments before the prefix compare, so
                            // "lib/../x" is judged as "x". A path that cannot be resolved throws
                            // and is denied.
                            if (!Path.GetFullPath(p).StartsWith(safeRoot, StringComparison.OrdinalIgnoreCase))
                                allowed = false;
                        }
                        catch { allowed = false; }
                    }
                }
                if (allowed && toolName == "Glob" && input.TryGetProperty("pattern", out var patProp))
                {
                    var pat = patProp.GetString();
                    // The Glob pattern is not resolved against safeRoot, so any ".." in it is
                    // denied outright.
                    if (pat != null && (pat.Contains("..") || Path.IsPathRooted(pat))) allowed = false;
                }
            }
            cli.SendControlResponse(requestId, allowed ? "allow" : "deny", null, toolUseId);
        };
        // Stop clears _isActive, so a later completion or error from this session is ignored.
        authErrorHandler = () => { Stop(); OnAuthenticationError?.Invoke(); };

        cli.OnTextDelta += textHandler;
        cli.OnCompleted += completedHandler;
        cli.OnError += errorHandler;
        cli.OnControlRequest += controlHandler;
        cli.OnAuthenticationError += authErrorHandler;

        cli.SendMessage(prompt);
    }

    // ── Output ───────────────────────────────────────────────────

    /// <summary>
    /// Turn raw Analyzer output text into a structured result via
    /// <see cref="ExperienceMaintenanceWriter"/>.
    /// Pure function (no service state) so it can be unit-tested.
    /// </summary>
    internal static MaintenanceResult ProcessOutput(string fullText)
    {
        // Mechanism lives in Core — identical result object, QuaraLia
        // shape.
        var r = ExperienceMaintenanceWriter.ProcessOutput(fullText);
        return new MaintenanceResult(r.HasActions, ToLocal(r.Actions), r.Report, r.FullText);
    }

    /// <summary>
    /// Detect whether the output contains a REWRITE/SKIP detection line.
    /// Pure function.
    /// </summary>
    internal static bool DetectVerdict(string text)
        => ExperienceMaintenanceWriter.DetectVerdict(text);

    /// <summary>
    /// Parse maintenance actions from the Analyzer's JSON output.
    /// </summary>
    internal static List<MaintenanceAction> ParseActions(string json)
    {
        return ToLocal(ExperienceMaintenanceWriter.ParseActions(json));
    }

    private static List<MaintenanceAction> ToLocal(List<QuaraLia.Core.Services.Experience.MaintenanceAction> actions)
        => actions.Select(a => new MaintenanceAction(a.Type, a.SourceCaseId, a.TargetCaseId, a.Content, a.Reason)).ToList();

    private static List<QuaraLia.Core.Services.Experience.MaintenanceAction> ToCore(List<MaintenanceAction> actions)
        => actions.Select(a => new QuaraLia.Core.Services.Experience.MaintenanceAction(a.Type, a.SourceCaseId, a.TargetCaseId, a.Content, a.Reason)).ToList();

    /// <summary>Apply parsed actions to the library on disk.</summary>
    private void ApplyActions(List<MaintenanceAction> actions)
    {
        // Without a working directory there is no library to write to, so the actions are dropped.
        if (string.IsNullOrEmpty(_workingDirectory)) return;
        new ExperienceMaintenanceWriter(_workingDirectory).ApplyActions(ToCore(actions));
    }

    // ── Similarity report ────────────────────────────────────────

    /// <summary>
    /// Pairwise similarity analysis over the library. Reads the index,
    /// searches each case's trigger (or summary, or id) filtered to
    /// content_type="experience" and lists every pair at or above the
    /// threshold once.
    /// </summary>
    public static string BuildSimilarityReport(VectorMemoryService vectorMemory, string workingDirectory, float threshold = 0.65f)
    {
        var indexPath = ExperienceBriefs.IndexPath(workingDirectory);
        if (!File.Exists(indexPath))
            return "No cases found.";

        List<JsonElement> entries;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(indexPath));
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return "Invalid index.";
            // Each element is cloned because the JsonDocument is disposed when the using block
            // ends, which would invalidate the original elements.
            entries = doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();
        }
        catch
        {
            return "Failed to read index.";
        }

        // At least two cases are needed to form a pair.
        if (entries.Count < 2)
            return "Too few cases for dedup analysis.";

        var sb = new StringBuilder();
        sb.AppendLine($"Pairwise similarity report (threshold >= {threshold:F2}):");
        sb.AppendLine();
        var seenPairs = new HashSet<string>();

        foreach (var entry in entries)
        {
            string? id = entry.TryGetProperty("id", out var idProp) ? idProp.GetString() : null;
            string? trigger = entry.TryGetProperty("trigger", out var triggerProp) ? triggerProp.GetString() : null;
            string? summary = entry.TryGetProperty("summary", out var summaryProp) ? summaryProp.GetString() : null;
            if (id == null) continue;

            // Query text falls back from trigger to summary to id, so every entry with an id is
            // searched.
            string query = trigger ?? summary ?? id;
            foreach (var hit in vectorMemory.Search(workingDirectory, query, 10, "experience"))
            {
                // The case's own hit and hits below the threshold are skipped.
                if (hit.SourceId == id || hit.Similarity < threshold) continue;

                // The ids are ordered ordinally so A↔B and B↔A give one key. For example, ids "c2"
                // and "c1" both give "c1|c2", so each pair is listed once.
                string pairKey = string.Compare(id, hit.SourceId, StringComparison.Ordinal) < 0
                    ? id + "|" + hit.SourceId
                    : hit.SourceId + "|" + id;
                if (seenPairs.Add(pairKey))
                    sb.AppendLine($"- {id} ↔ {hit.SourceId}: similarity={hit.Similarity:F3}");
            }
        }

        // No pair was added, so the header would otherwise stand alone.
        if (seenPairs.Count == 0)
            sb.AppendLine("No similar case pairs found above threshold.");

        return sb.ToString();
    }

    // ── Loading (in-memory, no file lock) ────────────────────

    /// <summary>
    /// Concatenate all case files for the Analyzer's input.
    /// Thin shell around
    /// <see cref="ExperienceMaintenanceWriter.LoadAllCases"/>.
    /// </summary>
    public static string LoadAllCases(string workingDirectory)
        => ExperienceMaintenanceWriter.LoadAllCases(workingDirectory);

    // ── Prompt ───────────────────────────────────────────────────

    internal static string BuildMaintenancePrompt(
        string allCasesContent,
        string rulesContent,
        string indexJson,
        string similarityReport)
        => ExperienceBriefs.BuildMaintenancePrompt(
            allCasesContent, rulesContent, indexJson, similarityReport);
}
