/*
 * Runs a one-off analysis of a finished conversation through its own ClaudeCliService session and
 * turns the reply into an experience case on disk. StartAnalysis builds the prompt and hands it to
 * SendToAnalyzer, which subscribes handlers on the CLI, collects streamed text and, on completion,
 * runs ProcessOutput. ProcessOutput reads the CREATE/SKIP verdict and, on CREATE, calls
 * WriteCaseToDisk. That method numbers the case from _index.json, puts a GUID into the
 * frontmatter, caps the size, and saves both the case file and the index. _builderLock guards the
 * running flag, the response buffer, the CLI reference and the unsubscribe delegate. Configure
 * must supply a working directory first, and Stop races the completion and error handlers, with
 * _isActive deciding which one reports.
 */
using System.Collections.Frozen;
using System.IO;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Experience;
using QuaraLia.Infrastructure;

namespace QuaraLia.Services;

/// <summary>
/// Result of experience case creation analysis.
/// </summary>
public record CaseCreationResult(
    CaseVerdict Verdict,
    string? CaseFilePath,
    string? CaseId,
    string FullText
);

/// <summary>
/// Runs a separate Claude Code subprocess to decide if a conversation
/// warrants an experience case, and if so, writes it to disk.
/// Fire-and-forget — never blocks the main conversation.
/// </summary>
public class ExperienceCaseCreatorService : IDisposable
{
    /// <summary>
    /// Static, so it is shared by every instance in the process: two analyzers finishing together
    /// cannot both read the same highest case number and pick the same id or overwrite each other's
    /// index.
    /// </summary>
    static readonly object _diskLock = new();
    /// <summary>
    /// Holds the streamed reply of the current run only; StartAnalysis clears it, and every read or
    /// append happens under _builderLock.
    /// </summary>
    private readonly StringBuilder _responseBuilder = new();
    private readonly object _builderLock = new();
    private ClaudeCliService? _analyzerCli;
    /// <summary>
    /// Writes happen under _builderLock; volatile lets IsActive readers on other threads see the
    /// latest value without taking the lock.
    /// </summary>
    private volatile bool _isActive;
    /// <summary>
    /// Holds UnsubscribeOnce of the current run so Stop can detach the CLI handlers; it is null
    /// when no run is active or once the handlers are detached.
    /// </summary>
    private Action? _unsubscribeAll;

    // Configuration set from App layer
    private string? _claudeExePath;
    /// <summary>
    /// Required: StartAnalysis refuses to run without it, and it is both the root of the case files
    /// and the root passed to the tool-path checks.
    /// </summary>
    private string? _workingDirectory;

    /// <summary>Whether a post-analysis is currently running.</summary>
    public bool IsActive => _isActive;

    /// <summary>Fires with text chunks as they stream in (for overlay display).</summary>
    public event Action<string>? OnTextDelta;

    /// <summary>Fires when analysis completes with the parsed result.</summary>
    public event Action<CaseCreationResult>? OnCompleted;

    /// <summary>Fires if an error occurs.</summary>
    public event Action<string>? OnError;

    /// <summary>Fires when authentication fails.</summary>
    public event Action? OnAuthenticationError;

    // ========================================================
    //  PUBLIC API
    // ========================================================

    /// <summary>Detach all subscriber events (call before disposing to break references for GC).</summary>
    public void DetachEvents()
    {
        // Only this class's own events are cleared; the handlers attached to the CLI are detached
        // through Stop.
        OnTextDelta = null;
        OnCompleted = null;
        OnError = null;
        OnAuthenticationError = null;
    }

    /// <summary>
    /// Configure the analyzer with paths from the main session.
    /// Must be called before StartAnalysis.
    /// </summary>
    public void Configure(string? claudeExePath, string? workingDirectory)
    {
        // Takes effect on the next StartAnalysis; a null exe path becomes "claude" in
        // CreateCliService.
        _claudeExePath = claudeExePath;
        _workingDirectory = workingDirectory;
    }

    /// <summary>
    /// Start asynchronous post-analysis of a completed conversation.
    /// Returns immediately — results arrive via events.
    /// </summary>
    public void StartAnalysis(string summary, string conversationContext, string existingCasesIndex, string similarCasesText)
    {
        // The check and the set of _isActive share one lock, so two concurrent calls cannot both
        // start a run; a call made while a run is active returns silently, with no event.
        lock (_builderLock)
        {
            if (_isActive) return;

            if (string.IsNullOrEmpty(_workingDirectory))
            {
                // This is raised while _builderLock is still held, so a handler runs inside the
                // lock.
                OnError?.Invoke("Post-analysis: working directory not configured");
                return;
            }

            _isActive = true;
            _responseBuilder.Clear();

            // Create fresh CLI service for the analyzer
            _analyzerCli = CreateCliService();
        }

        // Built and sent outside the lock. If Stop runs before SendToAnalyzer reads the CLI, it
        // finds null, clears _isActive and reports an error.
        var prompt = BuildPrompt(summary, conversationContext, existingCasesIndex, similarCasesText);
        SendToAnalyzer(prompt);
    }

    /// <summary>
    /// Stop a running post-analysis.
    /// </summary>
    public void Stop()
    {
        // Stop takes the CLI and the unsubscribe delegate and clears them under the lock, then
        // does the slow StopSession outside it. A handler that fires afterwards sees _isActive
        // false and reports nothing.
        ClaudeCliService? cliToStop;
        Action? unsubAll;
        lock (_builderLock)
        {
            _isActive = false;
            cliToStop = _analyzerCli;
            _analyzerCli = null;
            unsubAll = _unsubscribeAll;
            _unsubscribeAll = null;
        }

        cliToStop?.StopSession();
        // Stop itself raises neither OnCompleted nor OnError.
        unsubAll?.Invoke(); // also unsubscribe events
    }

    // ========================================================
    //  PRIVATE — ANALYZER CLI
    // ========================================================

    private ClaudeCliService CreateCliService()
    {
        // A new instance is made for every run, so no session state carries over between analyses.
        return new ClaudeCliService
        {
            ClaudeExePath = _claudeExePath ?? "claude",
            WorkingDirectory = _workingDirectory
        };
    }

    /// <summary>
    /// Returns the index of the newline just before the closing '---' of a leading YAML block, and
    /// that newline's style. The search starts after the opening dashes so the opener cannot match;
    /// -1 means no frontmatter or no closer. Example: for "---\na: 1\n---\nbody" the LF search from
    /// 3 finds 8, giving (8, "\n").
    /// </summary>
    private static (int index, string newline) FindFrontmatterClosing(string markdown)
    {
        var trimmed = markdown.TrimStart();
        if (!trimmed.StartsWith("---"))
            return (-1, "\n");

        // Offset of the opening dashes in the untrimmed text, because leading whitespace is
        // allowed before them.
        int start = markdown.Length - trimmed.Length;
        int idx = markdown.IndexOf("\r\n---\r\n", start + 3);
        if (idx >= 0)
            return (idx, "\r\n");

        idx = markdown.IndexOf("\n---\n", start + 3);
        if (idx >= 0)
            return (idx, "\n");

        // A closer on the last line with no trailing newline; the index again points at the
        // newline before the dashes, Length minus 5 for "\r\n---".
        if (markdown.EndsWith("\r\n---"))
            return (markdown.Length - 5, "\r\n");
        if (markdown.EndsWith("\n---"))
            return (markdown.Length - 4, "\n");

        return (-1, "\n");
    }

    private void SendToAnalyzer(string prompt)
    {
        // The CLI is read under the lock; if Stop already cleared it, the run is marked inactive
        // so a later StartAnalysis can start again.
        ClaudeCliService? cli;
        lock (_builderLock)
        {
            cli = _analyzerCli;
            if (cli == null)
            {
                _isActive = false;
            }
        }
        if (cli == null)
        {
            OnError?.Invoke("Analyzer CLI was unexpectedly null");
            return;
        }

        // Declared before they are assigned so that UnsubscribeOnce's closure captures these
        // variables and reads whatever handlers they hold at the moment it runs.
        Action<string>? textHandler = null;
        Action<ResultData>? completedHandler = null;
        Action<string>? errorHandler = null;
        Action<string, string, string, JsonElement>? controlHandler = null;
        Action? authErrorHandler = null;

        // Idempotent unsubscribe wrapper — Stop() and OnCompleted/OnError are
        // three independent paths that can all try to detach events on the same
        // CLI service. The atomic CAS lets exactly one of them detach.
        int unsubscribed = 0;
        void UnsubscribeOnce()
        {
            if (Interlocked.CompareExchange(ref unsubscribed, 1, 0) != 0) return;
            cli.OnTextDelta -= textHandler;
            cli.OnCompleted -= completedHandler;
            cli.OnError -= errorHandler;
            cli.OnControlRequest -= controlHandler;
            cli.OnAuthenticationError -= authErrorHandler;
            // Clearing _unsubscribeAll as well means a later Stop will not try to detach again.
            lock (_builderLock)
            {
                _unsubscribeAll = null;
            }
        }

        // Published so that Stop can detach this run's handlers.
        lock (_builderLock)
        {
            _unsubscribeAll = UnsubscribeOnce;
        }

        // Appends under the lock because deltas can arrive on another thread while the completion
        // handler snapshots the buffer; the public event is raised outside the lock.
        textHandler = text =>
        {
            lock (_builderLock) { _responseBuilder.Append(text); }
            OnTextDelta?.Invoke(text);
        };

        // Detaches first so no further deltas change the buffer, then takes the snapshot. If Stop
        // already cleared _isActive, nothing is processed or reported.
        completedHandler = result =>
        {
            UnsubscribeOnce();
            string fullText;
            ClaudeCliService? cliToStop;
            lock (_builderLock)
            {
                if (!_isActive) return; // guard against race with Stop()
                fullText = _responseBuilder.ToString();
                _isActive = false;
                cliToStop = _analyzerCli;
                _analyzerCli = null;
            }

            // A failing StopSession is only logged so the reply is still processed; the filter
            // leaves out-of-memory and stack-overflow errors uncaught.
            try { cliToStop?.StopSession(); }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                DiagnosticLogger.Log("EXPERIENCE_CREATOR_STOP", ex.Message);
            }
            // Parsing and all disk I/O run on the thread that raised the CLI's completion event.
            var analysisResult = ProcessOutput(fullText);
            OnCompleted?.Invoke(analysisResult);
        };

        // Mirrors the completion path: detach, claim the run under the lock, stop the session,
        // then report once with a "Post-analysis: " prefix.
        errorHandler = error =>
        {
            UnsubscribeOnce();
            ClaudeCliService? cliToStop;
            lock (_builderLock)
            {
                if (!_isActive) return; // guard against race with Stop()
                _isActive = false;
                cliToStop = _analyzerCli;
                _analyzerCli = null;
            }
            try { cliToStop?.StopSession(); }
            catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException)
            {
                DiagnosticLogger.Log("EXPERIENCE_CREATOR_STOP", ex.Message);
            }
            OnError?.Invoke("Post-analysis: " + error);
        };

        // Computed once per run from the working directory and captured by the control handler for
        // every permission request.
        string safeRoot = ToolPathValidator.BuildSafeRoot(_workingDirectory);

        // Control requests (tool permission) from Claude: auto-allow safe read tools, deny everything else
        controlHandler = (requestId, toolName, toolUseId, input) =>
        {
            // Both checks must pass, a read-only tool and a path accepted against the root; every
            // other request is answered "deny".
            bool allow = ToolPathValidator.IsReadOnlyTool(toolName) &&
                         ToolPathValidator.IsPathSafe(safeRoot, toolName, input);
            cli.SendControlResponse(requestId, allow ? "allow" : "deny", null, toolUseId, null);
        };

        // Goes through Stop, so _isActive becomes false and later completion or error events
        // report nothing; only OnAuthenticationError reaches subscribers.
        authErrorHandler = () =>
        {
            Stop();
            OnAuthenticationError?.Invoke();
        };

        // Wire up events
        cli.OnTextDelta += textHandler;
        // All handlers are assigned before any is subscribed, and subscribing happens before
        // SendMessage so no early event is missed.
        cli.OnCompleted += completedHandler;
        cli.OnError += errorHandler;
        cli.OnControlRequest += controlHandler;
        cli.OnAuthenticationError += authErrorHandler;

        // Send the prompt
        cli.SendMessage(prompt);
    }

    // ========================================================
    //  PRIVATE — OUTPUT PROCESSING
    // ========================================================

    internal CaseCreationResult ProcessOutput(string fullText)
    {
        // Every failure path below ends in Skip with the full text, so callers always receive the
        // raw reply.
        var verdict = DetectVerdict(fullText);

        if (verdict == CaseVerdict.Skip)
        {
            // A SKIP that mentions "update" after its last marker is only logged; no existing case
            // is changed here.
            var skipIdx = fullText.LastIndexOf("CASE_VERDICT: SKIP", StringComparison.OrdinalIgnoreCase);
            if (skipIdx >= 0 && fullText[skipIdx..].Contains("update", StringComparison.OrdinalIgnoreCase))
            {
                DiagnosticLogger.Log("EXPERIENCE_CREATOR", "SKIP verdict with update suggestion — check output for details");
            }
            return new CaseCreationResult(CaseVerdict.Skip, null, null, fullText);
        }

        // Find CREATE marker (last one)
        var createIdx = fullText.LastIndexOf("CASE_VERDICT: CREATE", StringComparison.OrdinalIgnoreCase);
        // Only the last CREATE marker is used.
        if (createIdx < 0)
            return new CaseCreationResult(CaseVerdict.Skip, null, null, fullText);

        // Markers are searched only after the last CREATE verdict, so blocks that appear before it
        // are ignored.
        var createSection = fullText[createIdx..];

        // Extract case markdown between markers
        string? caseMarkdown = ExtractBetweenMarkers(createSection, "===CASE_START===", "===CASE_END===");
        // Meta is optional; null leaves WriteCaseToDisk with its defaults.
        string? caseMeta = ExtractBetweenMarkers(createSection, "===META_START===", "===META_END===");

        if (string.IsNullOrWhiteSpace(caseMarkdown))
        {
            DiagnosticLogger.Log("EXPERIENCE_CREATOR", "CREATE verdict but no case markdown found");
            return new CaseCreationResult(CaseVerdict.Skip, null, null, fullText);
        }

        // Write the case file
        try
        {
            // Any write failure, including an unreadable index, is logged and reported as Skip.
            var (caseId, filePath) = WriteCaseToDisk(caseMarkdown, caseMeta);
            return new CaseCreationResult(CaseVerdict.Create, filePath, caseId, fullText);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("EXPERIENCE_CREATOR", $"Failed to write case: {ex.Message}");
            return new CaseCreationResult(CaseVerdict.Skip, null, null, fullText);
        }
    }

    /// <summary>
    /// The last occurrence of each marker wins, case-insensitively: "SKIP … CREATE" gives Create,
    /// "CREATE … SKIP" gives Skip, and neither marker gives Skip. Both indexes are equal only when
    /// both are -1, which the earlier check catches.
    /// </summary>
    internal static CaseVerdict DetectVerdict(string text)
    {
        var createIdx = text.LastIndexOf("CASE_VERDICT: CREATE", StringComparison.OrdinalIgnoreCase);
        var skipIdx = text.LastIndexOf("CASE_VERDICT: SKIP", StringComparison.OrdinalIgnoreCase);

        if (createIdx < 0 && skipIdx < 0)
            return CaseVerdict.Skip;
        if (createIdx <= skipIdx)
            return CaseVerdict.Skip;
        return CaseVerdict.Create;
    }

    /// <summary>
    /// Takes the first start marker, then the first end marker after it, and returns the trimmed
    /// text between them; the match is ordinal and case-sensitive. Example: "x===CASE_START===\n
    /// body \n===CASE_END===" returns "body"; a missing marker returns null.
    /// </summary>
    internal static string? ExtractBetweenMarkers(string text, string startMarker, string endMarker)
    {
        var start = text.IndexOf(startMarker, StringComparison.Ordinal);
        if (start < 0) return null;
        start += startMarker.Length;

        var end = text.IndexOf(endMarker, start, StringComparison.Ordinal);
        if (end < 0) return null;

        return text[start..end].Trim();
    }

    /// <summary>
    /// Write a new case to memory/experience/cases/ and update _index.json.
    /// All file I/O inside _diskLock to prevent concurrent writers.
    /// </summary>
    private (string caseId, string filePath) WriteCaseToDisk(string caseMarkdown, string? metaJson)
    {
        // Thrown here and caught by ProcessOutput, which turns it into Skip.
        if (string.IsNullOrEmpty(_workingDirectory))
            throw new InvalidOperationException("Working directory not configured");

        // Parse meta JSON
        string caseSlug = "auto-created";
        // Defaults apply when meta is absent, a field is missing or its value is JSON null.
        string? caseSummary = null;
        string caseSeverity = "important";
        string caseScope = "project-specific";
        string[]? caseTags = null;
        string? caseTrigger = null;

        if (!string.IsNullOrEmpty(metaJson))
        {
            try
            {
                // Malformed JSON is only logged; values read before the failing point are kept.
                using var doc = JsonDocument.Parse(metaJson);
                var root = doc.RootElement;
                if (root.TryGetProperty("slug", out var slugEl))
                    caseSlug = slugEl.GetString() ?? caseSlug;
                if (root.TryGetProperty("summary", out var summaryEl))
                    caseSummary = summaryEl.GetString();
                if (root.TryGetProperty("severity", out var sevEl))
                    caseSeverity = sevEl.GetString() ?? caseSeverity;
                if (root.TryGetProperty("scope", out var scopeEl))
                    caseScope = scopeEl.GetString() ?? caseScope;
                // Normalize unknown scopes to "project-specific"
                if (caseScope is not ("project-specific" or "universal")) caseScope = "project-specific";
                if (root.TryGetProperty("trigger", out var trigEl))
                    caseTrigger = trigEl.GetString();
                // Null or empty tag strings are dropped. An array that ends up empty stays empty,
                // so the "auto-created" tag default is not used.
                if (root.TryGetProperty("tags", out var tagsEl) && tagsEl.ValueKind == JsonValueKind.Array)
                    caseTags = tagsEl.EnumerateArray()
                        .Select(t => t.GetString() ?? "")
                        .Where(t => t.Length > 0)
                        .ToArray();
            }
            catch (JsonException ex)
            {
                DiagnosticLogger.Log("EXPERIENCE_CREATOR", $"Failed to parse meta JSON: {ex.Message}");
            }
        }

        // Atomic index update: read → increment → write → save (inside lock)
        lock (_diskLock)
        {
            // All path building and I/O from here runs inside _diskLock.
            var casesPath = Path.Combine(_workingDirectory, "memory", "experience", "cases");
            Directory.CreateDirectory(casesPath);

            var indexPath = Path.Combine(_workingDirectory, "memory", "experience", "_index.json");

            // Read current index
            var indexEntries = LoadIndex(indexPath);

            // Find next case number
            int maxNum = 0;
            // The next number is one above the highest "case-N" id in the index; other ids are
            // ignored. Example: case-001, case-007 and "misc" give case-008. D3 pads to three
            // digits, and 1000 prints as case-1000.
            foreach (var existingEntry in indexEntries)
            {
                if (existingEntry.TryGetProperty("id", out var idEl))
                {
                    var id = idEl.GetString() ?? "";
                    if (id.StartsWith("case-") && int.TryParse(id.AsSpan(5), out int num))
                        maxNum = Math.Max(maxNum, num);
                }
            }

            int nextNum = maxNum + 1;
            var caseId = $"case-{nextNum:D3}";

            // Clean slug
            caseSlug = caseSlug.ToLowerInvariant();
            // Lowercased characters outside a–z, 0–9, '-' and '_' are deleted, not replaced.
            // Example: "Null Ref/Fix!" becomes "nullreffix".
            caseSlug = System.Text.RegularExpressions.Regex.Replace(caseSlug, @"[^a-z0-9\-_]", "");
            // Capped at 80 characters, and an empty result falls back to "auto-created".
            if (caseSlug.Length > 80)
                caseSlug = caseSlug.Substring(0, 80);
            if (string.IsNullOrEmpty(caseSlug))
                caseSlug = "auto-created";

            // Write case file
            var fileName = $"{caseId}-{caseSlug}.md";
            // File.WriteAllText replaces any existing file with the same name.
            var filePath = Path.Combine(casesPath, fileName);

            // Generate UUID for CRDT — unique identity per case across devices
            var globalCaseId = Guid.NewGuid().ToString();

            // Insert global_case_id into frontmatter (just before the closing "---")
            var (fmIdx, fmNewline) = FindFrontmatterClosing(caseMarkdown);
            // Only the frontmatter is searched, so a "global_case_id:" inside the body is left
            // alone; with no closer found, the whole text is searched.
            var fmHead = fmIdx >= 0 ? caseMarkdown[..fmIdx] : caseMarkdown;
            var existingId = GlobalCaseIdRegex.Match(fmHead);
            if (existingId.Success)
            {
                // AI already emitted a placeholder (AUTOGENERATED, TBD, whatever)
                // — replace its value so we never end up with two global_case_id
                // lines (one orphan + one injected UUID).
                caseMarkdown = string.Concat(
                    caseMarkdown.AsSpan(0, existingId.Index),
                    $"global_case_id: {globalCaseId}".AsSpan(),
                    caseMarkdown.AsSpan(existingId.Index + existingId.Length));
            }
            else if (fmIdx < 0)
            {
                DiagnosticLogger.Log("EXPERIENCE_CREATOR", "Frontmatter closing '---' not found (possibly truncated); skipping global_case_id injection");
            }
            else
            {
                // fmIdx + newline length is the start of the closing '---' line, so the new line
                // lands just above it. Example: "---\na: 1\n---\n" has fmIdx 8, and inserting at 9
                // gives "---\na: 1\nglobal_case_id: X\n---\n".
                caseMarkdown = caseMarkdown.Insert(fmIdx + fmNewline.Length, $"global_case_id: {globalCaseId}{fmNewline}");
            }

            // Cap write size at 50KB, keeping the frontmatter intact.
            var bytes = Encoding.UTF8.GetByteCount(caseMarkdown);
            // 51200 bytes is 50KB, measured in UTF-8 bytes rather than characters.
            if (bytes > 51200)
            {
                double ratio = 51200.0 / bytes;
                // Turns the byte limit into a character index with a 10% margin, since characters
                // and bytes differ for non-ASCII text. Example: 102400 bytes in 60000 chars gives
                // ratio 0.5 and cutoff 27000.
                int cutoff = (int)(caseMarkdown.Length * ratio * 0.9);
                // Recomputed because the GUID insertion shifted the frontmatter indexes.
                var (fmEnd, fmEndNewline) = FindFrontmatterClosing(caseMarkdown);
                if (fmEnd >= 0)
                {
                    // Keep the full closing '---' line of the frontmatter.
                    int algFloor = Math.Min(fmEnd + fmEndNewline.Length + 3 + fmEndNewline.Length, caseMarkdown.Length);
                    if (cutoff < algFloor)
                    {
                        // When the frontmatter alone is over the limit, nothing is cut, and the
                        // file is written oversized.
                        if (Encoding.UTF8.GetByteCount(caseMarkdown[..algFloor]) > 51200)
                        {
                            DiagnosticLogger.Log("EXPERIENCE_CREATOR", $"Frontmatter alone exceeds {51200 / 1024}KB limit — allowing oversized file to preserve YAML integrity");
                            cutoff = caseMarkdown.Length;
                        }
                        else
                        {
                            cutoff = algFloor;
                        }
                    }
                }
                // Don't split a surrogate pair (emoji, etc.)
                if (cutoff > 0 && char.IsHighSurrogate(caseMarkdown[cutoff - 1]))
                    cutoff--;

                // The truncation notice is appended only when text was actually removed.
                if (cutoff < caseMarkdown.Length)
                    caseMarkdown = caseMarkdown.Substring(0, cutoff) + "\n\n[truncated — exceeded 50KB limit]";
            }

            // The case file is written before the index is saved.
            File.WriteAllText(filePath, caseMarkdown, Encoding.UTF8);
            DiagnosticLogger.Log("EXPERIENCE_CREATOR", $"Wrote case file: {fileName} (global_id={globalCaseId})");

            // Build new index entry
            var entry = new
            {
                id = caseId,
                global_case_id = globalCaseId,
                date = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                severity = caseSeverity ?? "important",
                scope = caseScope,
                tags = caseTags ?? ["auto-created"],
                metric_issue = caseTrigger ?? "",
                summary = caseSummary ?? caseSlug,
                file = $"cases/{fileName}"
            };

            // The new entry goes through the same JsonDefaults.Options as the whole list, so its
            // property naming matches the serialized index.
            indexEntries.Add(JsonSerializer.SerializeToElement(entry, JsonDefaults.Options));

            // Save index
            var indexJson = JsonSerializer.Serialize(indexEntries, JsonDefaults.Options);
            // The whole index is rewritten, not appended to.
            File.WriteAllText(indexPath, indexJson, Encoding.UTF8);
            DiagnosticLogger.Log("EXPERIENCE_CREATOR", $"Updated _index.json with {caseId}");

            return (caseId, filePath);
        }
    }

    /// <summary>
    /// A missing index is treated as empty. In that case numbering starts at case-001, and the
    /// saved index holds only the new entry. An unreadable or non-array index throws, so no case
    /// is written and the existing index is kept.
    /// </summary>
    private static List<JsonElement> LoadIndex(string indexPath)
    {
        if (!File.Exists(indexPath)) return new List<JsonElement>();
        try
        {
            var json = File.ReadAllText(indexPath);
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("Index root is not a JSON array");
            // Clone elements since they reference the document memory
            return doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("EXPERIENCE_CREATOR", $"Failed to load index: {ex.Message}");
            // Rethrown so the failure reaches ProcessOutput's catch, and neither a case file nor
            // an index is written.
            throw;
        }
    }

    // ========================================================
    //  PRIVATE — PROMPT CONSTRUCTION
    // ========================================================

    /// <summary>Language codes for translation generation.</summary>
    public static readonly FrozenSet<string> TranslationLanguageCodes = new HashSet<string>
        { "en", "de", "fr", "es", "ru", "uk", "zh", "ja", "ko", "pt", "it", "ar", "hi", "tr", "nl", "pl", "sv", "cs", "ro", "hu" }.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Build the analyzer prompt from the existing case index, similar cases
    /// found by vector search, the conversation summary and recent conversation.
    /// </summary>
    internal static string BuildPrompt(string summary, string conversationContext, string existingCasesIndex, string similarCasesText)
    {
        // The UTC date is placed into the frontmatter template as the expected date value.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");

        // In a $$ raw string, {{x}} interpolates while single braces, as in the meta JSON example,
        // stay literal. The verdict and marker strings in this template must match those that
        // ProcessOutput and ExtractBetweenMarkers search for.
        return $$"""
You are a Post-Analysis agent for the Experience Base — a system that stores
structured knowledge cases from past incidents and architectural decisions.

Your task: analyze the conversation below and decide whether it contains
a non-trivial incident, bug fix, or architectural decision worth preserving
as an experience case.

## Decision Criteria

**CREATE a case** when:
- A non-trivial bug was fixed (especially with multiple failed attempts)
- An architectural decision was made (choosing approach X over Y)
- A hidden pitfall or gotcha was discovered
- A complex integration pattern was figured out

**SKIP** when:
- The task was trivial (typo fix, simple config change, routine feature)
- The knowledge is already covered by an existing case (see below)
- The conversation is purely informational or exploratory
- Nothing surprising or reusable happened

## Existing Cases (avoid duplicates)

If an existing case covers the SAME CATEGORY of problem, prefer UPDATING it
(add a new Solution Variant) rather than creating a duplicate case. However, you
can only CREATE new cases — updating is done by the cognit in the main chat.
In that situation, output CASE_VERDICT: SKIP and explain which case to update.

{{existingCasesIndex}}

## Similar Cases Found by Vector Search

{{similarCasesText}}

## Conversation Summary

{{summary}}

## Recent Conversation

{{conversationContext}}

## Output Format

First, output your verdict:
- `CASE_VERDICT: CREATE` — if the conversation warrants a new case
- `CASE_VERDICT: SKIP` — if not worth creating a case (explain briefly why)

If SKIP, you're done.

If CREATE, output the case in this exact format:

===META_START===
{"slug": "short-kebab-case-name", "summary": "One-line summary", "severity": "critical|important", "scope": "project-specific|universal", "tags": ["tag1", "tag2", "tag3"], "trigger": "comma-separated trigger keywords for vector search"}
===META_END===

===CASE_START===
---
version: 3
global_case_id: AUTOGENERATED
date: {{today}}
severity: <critical or important>
scope: <project-specific or universal>
tags: [tag1, tag2, tag3]
trigger: "trigger keywords for vector search"
---

# Case Title

## Essence
What CATEGORY of problem this case covers (1-2 sentences).
Frame as a reusable pattern, not a one-time incident.

## Preconditions
What must be true for this case to be relevant:
- Tech stack, environment, or tooling constraint
- Specific configuration or state requirement
(If broadly applicable, write "None — applies universally.")

## Problems & Dangers
Hidden pitfalls that are easy to miss. Things the user may not think to ask about.
These are the #2 most valuable element after solutions — be thorough.
- Pitfall 1: description + why it's dangerous
- Pitfall 2: ...

## Solution Variants

### Variant 1: <Name>

**When to use:** specific circumstances where this variant applies
**Essence:** what this solution does and why (1-2 sentences)
**Pros:** advantages of this approach
**Cons:** disadvantages, limitations
**Steps:**
1. Step one (with key code patterns if relevant — no triple backticks)
2. Step two
3. ...
**Anti-patterns:** what NOT to do when applying this solution
- Anti-pattern: description + why it fails
**Hypotheses:**
- Confirmed: hypothesis that was validated
- Rejected: hypothesis that seemed right but failed (+ why)

(Add more variants if the conversation revealed alternative approaches.
Most cases will have 1-2 variants. Max 4.)

## General Checklist
Things the user may forget to specify or verify when facing this category of problem.
- [ ] Check item 1
- [ ] Check item 2

## Refusal Conditions
When to STOP and escalate to the user instead of proceeding:
- Condition 1: when this happens, escalate because...
- Condition 2: ...
(If none are obvious, write "None identified yet.")

## NegativeExamples
Keywords: [{"keyword":"ambiguous-word","negatives":["phrase from other domain"]}]
Queries: example queries that should NOT find this case

## Related Cases
- case-XXX: brief explanation of relationship (optional, only if genuinely related)
(If none, write "None identified yet.")

## Etalon
- **Query**: a natural search query that MUST find this case (similarity >= 0.4)
- **Must find**: <case-id> with similarity >= 0.4
- **Context**: when this case should surface
===CASE_END===

## Rules
- Write in English (the experience base is English-only)
- Case value = "what to do" (actionable), not "what happened" (historical)
- Frame cases as CATEGORIES of problems, not individual incidents
- Each Solution Variant must have clear "When to use" conditions
- Anti-patterns are as valuable as the solution itself — include failed approaches
- Problems & Dangers: think about what could go wrong that the user won't anticipate
- Refusal Conditions: when is it better to stop and ask than to proceed?
- The Etalon query should be what someone would naturally search for
- NegativeExamples: identify ambiguous words in your case that could false-match other domains
- Tags: max 3, lowercase, hyphenated
- Trigger: comma-separated keywords that should activate vector search for this case
- Scope: "universal" = any project/platform; "project-specific" = only this codebase
- global_case_id: AUTOGENERATED (do not generate — the system will inject it automatically)
- Preconditions: what must be true for the case to apply (tech stack, config, etc.)
- Related Cases: cross-reference other cases only if genuinely related
- Do NOT use triple backticks inside the case markdown (breaks parsing)
- **SENSITIVE DATA OBFUSCATION**: The case will be shared across instances.
  NEVER include real passwords, API keys, tokens, secrets, IP addresses, or
  credentials in the case text — especially in the Etalon query, trigger keywords,
  and NegativeExamples. Replace them with placeholders:
  passwords → `<PASSWORD>`, API keys → `<API_KEY>`, tokens → `<TOKEN>`,
  IPs → `<IP_ADDRESS>`, paths with usernames → `<USER_HOME>/...`.
  If the incident was ABOUT a leaked secret, describe the pattern
  ("hardcoded database password in connection string") without the actual value.
""";
    }

    /// <summary>
    /// Matches "global_case_id:" and the rest of its line, whatever placeholder the model wrote.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex GlobalCaseIdRegex =
        new(@"global_case_id:\s*[^\r\n]+", System.Text.RegularExpressions.RegexOptions.Compiled);

    public void Dispose()
    {
        // Dispose only stops the run; subscribers stay attached until DetachEvents is called.
        Stop();
    }
}
