/*
 * Handles the two mesh commands `experience.analyze` and `experience.maintain`. Each one checks
 * and normalizes a parent chat id, finds that chat's open session and working directory, and
 * applies its own cooldown. It then builds a prompt from the project's experience files and
 * launches a SubChat that can use write tools. The handler returns the child chat id at once. The
 * real result arrives later in a terminal callback, which reads the SubChat's assistant replies,
 * passes them to the case or maintenance writer, and reindexes vector memory when something
 * changed. Both cooldown timestamps are shared state guarded by one lock.
 */
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services.Experience;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Mesh bridge for the companion's post-chat experience pipeline.
///
/// Both entry points need a model to read a conversation and reason about it.
/// Instead of depending on a provider directly, they spawn a short-lived SubChat in
/// the parent chat's project. When the SubChat reaches a terminal state, its callback
/// does the parsing — <c>ExperienceCaseWriter.ProcessOutput</c> for analysis,
/// <c>ExperienceMaintenanceWriter</c> for maintenance. The SubChat only exists as a
/// delivery vehicle for a prompt.
/// </summary>
public sealed class MeshExperienceService
{
    private readonly MeshSubChatService _subChat;
    /// <summary>
    /// Maps a normalized parent chat id to its open session, or to null when no such chat is open
    /// on this host.
    /// </summary>
    private readonly Func<string, IContextReadSession?> _contextReadLookup;
    private readonly IVectorMemory? _vectorMemory;
    /// <summary>
    /// Time source for every cooldown check; when none is passed in, it is `DateTime.UtcNow`.
    /// </summary>
    private readonly Func<DateTime> _clock;
    /// <summary>
    /// Guards both timestamps, so concurrent commands of the same kind cannot both pass the
    /// cooldown check.
    /// </summary>
    private readonly object _rateLock = new();
    /// <summary>
    /// `MinValue` makes the first call of each kind pass its cooldown check.
    /// </summary>
    private DateTime _lastAnalyzeUtc = DateTime.MinValue;
    private DateTime _lastMaintainUtc = DateTime.MinValue;
    /// <summary>
    /// Cooldowns are measured from the last accepted call, not from when its SubChat finished.
    /// </summary>
    private const int AnalyzeCooldownSeconds = 60;
    private const int MaintainCooldownSeconds = 300;

    public MeshExperienceService(
        MeshSubChatService subChat,
        Func<string, IContextReadSession?> contextReadLookup,
        IVectorMemory? vectorMemory = null,
        Func<DateTime>? clock = null)
    {
        _subChat = subChat;
        _contextReadLookup = contextReadLookup;
        _vectorMemory = vectorMemory;
        _clock = clock ?? (() => DateTime.UtcNow);
    }

    public void Register(MeshRouter router)
    {
        // The router dispatches frames to these handlers by method name.
        router.Register("experience.analyze", HandleAnalyze);
        router.Register("experience.maintain", HandleMaintain);
    }

    private Task<object?> HandleAnalyze(MeshCommandFrame command, MeshConnectionContext _)
    {
        var @params = command.Params;
        var summary = OptionalString(@params, "summary");
        if (string.IsNullOrWhiteSpace(summary))
            throw new MeshErrorException("INVALID_PARAMS",
                "experience.analyze requires a non-empty 'summary'.");
        // The whitespace check comes first, so a summary of exactly 5000 characters passes and one
        // of 5001 is rejected.
        if (summary.Length > 5000)
            throw new MeshErrorException("INVALID_PARAMS",
                "summary exceeds 5000 chars");

        // Both validation steps run before the rate lock, so a request that throws here does not
        // use up the cooldown window.
        var parent = RequireParentChatId(@params, "experience.analyze");
        var (session, workDir) = ResolveLiveParent(parent, "experience.analyze");

        lock (_rateLock)
        {
            // Example: if a call was accepted at t=0s, a call at t=59s gives 59 < 60 and is
            // rate-limited, while a call at t=60s passes.
            if ((_clock() - _lastAnalyzeUtc).TotalSeconds < AnalyzeCooldownSeconds)
                return Task.FromResult<object?>(new
                {
                    status = "rate_limited",
                    reason = $"Post-analysis rate-limited ({AnalyzeCooldownSeconds}s cooldown)"
                });
            // The timestamp is recorded before the prompt is built or the SubChat launched, so a
            // later throw still counts as an accepted call.
            _lastAnalyzeUtc = _clock();
        }

        var conversationContext = BuildConversationContext(session);
        var indexContent = TryReadFile(ExperienceBriefs.IndexPath(workDir));
        // Left empty when vector memory is missing, unavailable or fails, so analysis still runs
        // without similar cases.
        var similarCases = BuildSimilarCases(workDir, summary);
        var prompt = ExperienceBriefs.BuildPrompt(
            summary, conversationContext, indexContent, similarCases, today: null);

        // The handler fires off the SubChat's lifecycle, not ours.
        var childChatId = _subChat.Launch(prompt, workDir, allowWriteTools: true,
            title: "Post-Analysis", role: "Post-Analysis", parentChatId: parent,
            onTerminal: s => OnAnalysisTerminal(s, workDir));

        // "started" means only that the SubChat was launched; its outcome reaches the callback,
        // not the caller.
        return Task.FromResult<object?>(new
        {
            status = "started",
            message = "Post-analysis SubChat launched",
            childChatId
        });
    }

    private Task<object?> HandleMaintain(MeshCommandFrame command, MeshConnectionContext _)
    {
        var parent = RequireParentChatId(command.Params, "experience.maintain");
        // Maintenance needs only the working directory; the parent session is used only to find
        // it.
        var (_, workDir) = ResolveLiveParent(parent, "experience.maintain");

        lock (_rateLock)
        {
            if ((_clock() - _lastMaintainUtc).TotalSeconds < MaintainCooldownSeconds)
                return Task.FromResult<object?>(new
                {
                    status = "rate_limited",
                    reason = "Maintenance rate-limited (5min cooldown)"
                });
            _lastMaintainUtc = _clock();
        }

        // Maintenance reviews every stored case, and passes fixed text where a similarity analysis
        // would go.
        var allCases = ExperienceMaintenanceWriter.LoadAllCases(workDir);
        var rulesContent = TryReadFile(ExperienceBriefs.RulesPath(workDir));
        var indexContent = TryReadFile(ExperienceBriefs.IndexPath(workDir));
        var prompt = ExperienceBriefs.BuildMaintenancePrompt(
            allCases, rulesContent, indexContent, "Similarity analysis not available.");

        var childChatId = _subChat.Launch(prompt, workDir, allowWriteTools: true,
            title: "Maintenance", role: "Maintenance", parentChatId: parent,
            onTerminal: s => OnMaintenanceTerminal(s, workDir));

        return Task.FromResult<object?>(new
        {
            status = "started",
            message = "Experience maintenance SubChat launched",
            childChatId
        });
    }

    // -------------------------------------------------------------------------
    // Terminal handlers — run when the SubChat reaches a terminal state.
    // -------------------------------------------------------------------------

    private void OnAnalysisTerminal(MeshSubChatSession session, string workDir)
    {
        // This runs as a callback after the command has returned, so any failure is logged and
        // swallowed instead of being thrown into the SubChat service.
        try
        {
            var transcript = AssistantTranscript(session);
            var writer = new ExperienceCaseWriter(workDir);
            var result = writer.ProcessOutput(transcript);

            // Reindexing happens only when the writer reports a newly created case with an id;
            // other verdicts leave the index as it is.
            if (result.Verdict == CaseVerdict.Create && result.CaseId is not null)
            {
                CoreDiagnostics.Log("MESH_EXPERIENCE",
                    $"Post-analysis created experience case {result.CaseId} in {workDir}");
                ReindexBestEffort(workDir);
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH_EXPERIENCE", $"Post-analysis case write failed: {ex.Message}");
        }
    }

    private void OnMaintenanceTerminal(MeshSubChatSession session, string workDir)
    {
        try
        {
            var transcript = AssistantTranscript(session);
            // Parsing is static; writes happen only when at least one action was parsed, through a
            // writer bound to the parent's working directory.
            var result = ExperienceMaintenanceWriter.ProcessOutput(transcript);

            if (result.HasActions)
            {
                new ExperienceMaintenanceWriter(workDir).ApplyActions(result.Actions);
                CoreDiagnostics.Log("MESH_EXPERIENCE",
                    $"Experience maintenance applied {result.Actions.Count} action(s) in {workDir}");
                ReindexBestEffort(workDir);
            }
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH_EXPERIENCE",
                $"Experience maintenance apply failed: {ex.Message}");
        }
    }

    // -------------------------------------------------------------------------
    // Parent resolution + prompt context
    // -------------------------------------------------------------------------

    private string RequireParentChatId(JsonElement? p, string method)
    {
        var raw = OptionalString(p, "parentChatId");
        if (string.IsNullOrWhiteSpace(raw))
            throw new MeshErrorException("INVALID_PARAMS",
                $"{method} requires 'parentChatId' (the chat that owns this analysis).");
        // The normalized id, not the raw string, is used for the session lookup and as the
        // SubChat's parent.
        if (!QuaraLia.Core.Infrastructure.ChatIdValidator.TryNormalize(raw, out var normalized))
            throw new MeshErrorException("INVALID_PARAMS",
                "parentChatId must be a valid GUID (≤ 200 characters).");
        return normalized;
    }

    /// <summary>
    /// Resolve the human's live chat by id and return it with its working directory.
    /// The SubChat is spawned there.
    /// </summary>
    private (IContextReadSession Session, string WorkDir) ResolveLiveParent(
        string normalizedParent, string method)
    {
        // A valid id with no open session is rejected as `INVALID_PARAMS`, so nothing is launched
        // for chats that exist only elsewhere.
        var session = _contextReadLookup(normalizedParent)
            ?? throw new MeshErrorException("INVALID_PARAMS",
                $"{method} requires a live parent chat session for '{normalizedParent}'; none is open on this host.");

        var workDir = session.WorkingDirectory;
        // Both null and empty are rejected, because the SubChat and all experience file paths are
        // rooted in this directory.
        if (string.IsNullOrEmpty(workDir))
            throw new MeshErrorException("INVALID_PARAMS",
                "Working directory not set on the parent chat — open a project first.");

        return (session, workDir);
    }

    /// <summary>
    /// Build conversation summary from the context messages (last 10 user and
    /// assistant messages, truncated to 3000 chars each).
    /// </summary>
    private static string BuildConversationContext(IContextReadSession session)
    {
        // Filtering happens before `TakeLast`, so the result is the ten most recent non-empty user
        // or assistant messages, in their original order.
        var messages = session.ContextMessages
            .Where(m => m.Role is MessageRole.User or MessageRole.Assistant
                && !string.IsNullOrEmpty(m.Text))
            .TakeLast(10)
            .Select(m =>
            {
                var role = m.Role == MessageRole.User ? "user" : "assistant";
                // Example: a 4000-character message becomes its first 3000 characters followed by
                // "... (truncated)".
                var text = m.Text.Length > 3000 ? m.Text[..3000] + "... (truncated)" : m.Text;
                return $"**{role}**: {text}";
            });

        // Messages are separated by a blank line; with no qualifying messages the result is an
        // empty string.
        return string.Join("\n\n", messages);
    }

    /// <summary>
    /// Transcript of the SubChat's own assistant replies — the sentinel the parsers
    /// hunt for lives in the model's output, not the prompt.
    /// </summary>
    private static string AssistantTranscript(MeshSubChatSession session) =>
        string.Join("\n", session.MessagesSnapshot()
            .Where(m => m.Role == MessageRole.Assistant)
            .Select(m => m.Text));

    private string BuildSimilarCases(string workDir, string summary)
    {
        // Returns an empty string when no vector memory was supplied or it reports itself
        // unavailable.
        if (_vectorMemory is null or { IsAvailable: false })
            return "";
        try
        {
            // Indexing before the search makes cases written since the last index searchable.
            _vectorMemory.IndexExperienceCases(workDir);
            // Asks for up to 5 matches in the "experience" collection, using the new summary as
            // the query.
            var results = _vectorMemory.Search(workDir, summary, 5, "experience");
            if (results.Count == 0) return "";

            var sb = new StringBuilder();
            foreach (var r in results)
            {
                // One line per match: the source id, the similarity to two decimals (0.8734
                // becomes 0.87), and at most the first 500 characters of text.
                sb.AppendLine(
                    $"[{r.SourceId}, similarity={r.Similarity:F2}]: " +
                    $"{r.Text[..Math.Min(r.Text.Length, 500)]}");
            }
            return sb.ToString();
        }
        catch (Exception ex)
        {
            // Search errors are logged and turned into "no similar cases", so a vector memory
            // fault never blocks analysis.
            CoreDiagnostics.Log("MESH_EXPERIENCE",
                $"Vector search failed (non-fatal): {ex.Message}");
            return "";
        }
    }

    private void ReindexBestEffort(string workDir)
    {
        // Skipped only when no vector memory was supplied; an index failure is logged and does not
        // undo the case write.
        if (_vectorMemory is null) return;
        try { _vectorMemory.IndexExperienceCases(workDir); }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH_EXPERIENCE", $"Re-index failed: {ex.Message}");
        }
    }

    private static string TryReadFile(string path)
    {
        // A missing or unreadable file yields an empty string, so the prompt builders always
        // receive text instead of an exception.
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch { return ""; }
    }

    private static string? OptionalString(JsonElement? @params, string name)
    {
        // Returns null when params are absent or not an object, or when the property is missing or
        // not a string; a numeric "summary" therefore counts as missing.
        if (@params is not { ValueKind: JsonValueKind.Object } p) return null;
        return p.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;
    }
}
