using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Aggregates what callers know about a model's background work: CLI task-lifecycle
/// records (<see cref="CliBackgroundTask"/>) and Bash/PowerShell tool inputs naming
/// detached work. Lives in the core library so it is unit-testable without a GUI.
/// </summary>
public class BackgroundWaitTracker
{
    /// <summary>
    /// One lock guards both collections so counts and snapshots agree with each other.
    /// </summary>
    private readonly object _gate = new();
    // CLI task-lifecycle records keyed by task id. A record exists only from the
    // first event carrying that id; the tracker never synthesises one.
    private readonly Dictionary<string, CliBackgroundTask> _cliTasks = new();
    // Detached work found in Bash/PowerShell tool inputs. Kind DetachedProcess; no
    // lifecycle exists for these, so they clear only through ClearDetached.
    private readonly List<CliBackgroundTask> _detached = new();

    public bool HasPendingWork
    {
        get { lock (_gate) return _cliTasks.Count > 0 || _detached.Count > 0; }
    }

    public int CliTaskCount   { get { lock (_gate) return _cliTasks.Count; } }
    public int DetachedCount  { get { lock (_gate) return _detached.Count; } }

    /// <summary>What the next turn should wait on — the lifecycle records plus the
    /// detached-work records.</summary>
    public IReadOnlyList<CliBackgroundTask> SnapshotOutstanding()
    {
        lock (_gate)
        {
            // The list is a copy, safe to enumerate outside the lock. The records in it are the
            // tracker's own objects, so later updates show through.
            var snap = new List<CliBackgroundTask>(_cliTasks.Count + _detached.Count);
            snap.AddRange(_cliTasks.Values);
            snap.AddRange(_detached);
            return snap;
        }
    }

    /// <summary>Replaces the CLI lifecycle records with a fresh backend reading.
    /// <para>Physical replacement, not merge: a record that drops out of the backend's
    /// list disappears from the tracker too. A record whose id is already known is
    /// updated in place (Kind, and Description/SubagentType/Status when supplied);
    /// duplicate ids are folded, records without an id are kept under an anonymous key.</para></summary>
    public void ApplyBackgroundTasks(IReadOnlyList<CliBackgroundTask> tasks)
    {
        lock (_gate)
        {
            // The fresh map is filled before clearing because Clear on _cliTasks would also empty
            // existing, which is the same dictionary.
            var existing = _cliTasks;
            var fresh = new Dictionary<string, CliBackgroundTask>();
            foreach (var t in tasks)
            {
                if (t == null) continue;
                // The prior object is kept so fields only UpdateTask sets (Summary, OutputFile,
                // token counts) survive a refresh.
                if (t.TaskId.Length > 0 && existing.TryGetValue(t.TaskId, out var prior))
                {
                    prior.Kind = t.Kind;
                    if (t.Description  != null) prior.Description  = t.Description;
                    if (t.SubagentType != null) prior.SubagentType = t.SubagentType;
                    if (t.Status       != null) prior.Status       = t.Status;
                    // A duplicate id within one batch lands on the same key, and the later entry
                    // wins.
                    fresh[t.TaskId] = prior;
                }
                else
                {
                    // The NUL prefix keeps anonymous keys apart from ordinary ids. The count
                    // suffix grows with each anonymous entry, for example "\0anon-1" and then
                    // "\0anon-2". Such records can never receive UpdateTask, which rejects empty
                    // ids.
                    var key = t.TaskId.Length > 0 ? t.TaskId : "\0anon-" + fresh.Count;
                    fresh[key] = t;
                }
            }
            _cliTasks.Clear();
            foreach (var kvp in fresh) _cliTasks[kvp.Key] = kvp.Value;
        }
    }

    /// <summary>Merges a task snapshot into the tracker. An update for a task id never
    /// seen in this tracker is dropped (no synthesised record).</summary>
    public void UpdateTask(CliBackgroundTask update)
    {
        if (update == null || update.TaskId.Length == 0) return;
        lock (_gate)
        {
            if (!_cliTasks.TryGetValue(update.TaskId, out var existing)) return;
            if (update.Description  != null) existing.Description  = update.Description;
            if (update.SubagentType != null) existing.SubagentType = update.SubagentType;
            if (update.Status       != null) existing.Status       = update.Status;
            if (update.Summary      != null) existing.Summary      = update.Summary;
            if (update.OutputFile   != null) existing.OutputFile   = update.OutputFile;
            // Numeric fields use HasValue so a reported 0 overwrites, while null means not
            // reported.
            if (update.TotalTokens.HasValue)  existing.TotalTokens  = update.TotalTokens;
            if (update.ToolUses.HasValue)     existing.ToolUses     = update.ToolUses;
            if (update.DurationMs.HasValue)   existing.DurationMs   = update.DurationMs;
            if (update.LastToolName != null)  existing.LastToolName = update.LastToolName;
        }
    }

    /// <summary>Inspects a completed tool invocation's name and input; records detached
    /// work when it looks like a script/process started to outlive the turn. Bounded
    /// heuristic — see <see cref="LooksDetached"/>.</summary>
    public void NoteToolInput(string toolName, string? input)
    {
        // Tool names match only with exact case.
        if (!IsShellTool(toolName) || string.IsNullOrEmpty(input)) return;
        var command = ExtractShellCommand(input);
        if (string.IsNullOrEmpty(command) || !LooksDetached(command)) return;
        lock (_gate)
            _detached.Add(new CliBackgroundTask
            {
                Kind        = CliBackgroundTaskKind.DetachedProcess,
                Description = command
            });
    }

    private static string ExtractShellCommand(string input)
    {
        // Only input starting with "{" is parsed as JSON. Anything else is matched raw.
        if (!input.TrimStart().StartsWith('{')) return input;
        try
        {
            using var doc = JsonDocument.Parse(input);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("command", out var cmd)
                && cmd.ValueKind == JsonValueKind.String)
                return cmd.GetString() ?? "";
        }
        catch (JsonException) { return input; /* non-JSON input — match against it raw */ }
        // Parsed JSON without a string "command" property has nothing to match.
        return "";
    }

    /// <summary>Clears detached-work records — call on a process-exit/terminal-log
    /// event.</summary>
    public void ClearDetached()
    {
        lock (_gate) _detached.Clear();
    }

    private static bool IsShellTool(string toolName)
        => string.Equals(toolName, "Bash", StringComparison.Ordinal)
           || string.Equals(toolName, "PowerShell", StringComparison.Ordinal);

    /// <summary>
    /// True when the command plausibly outlives the turn: it detaches with nohup,
    /// start /b or Start-Process (without -Wait), or ends with a bare background
    /// &amp; (a lone &amp;, not &amp;&amp;).
    /// </summary>
    private static bool LooksDetached(string command)
    {
        if (NohupMarker.IsMatch(command)) return true;
        if (StartSlashBMarker.IsMatch(command)) return true;
        if (StartProcessMarker.IsMatch(command)
            && !StartProcessWaitSwitch.IsMatch(command)) return true;
        var trimmed = command.TrimEnd();
        // "sleep 5 &" counts as detached, while "a && b" does not. Only a trailing ampersand is
        // checked, so "cmd & other" is missed.
        if (trimmed.EndsWith("&") && !trimmed.EndsWith("&&")) return true;
        return false;
    }

    /// <summary>
    /// Case-sensitive, unlike the other markers.
    /// </summary>
    private static readonly Regex NohupMarker =
        new Regex(@"\bnohup\b", RegexOptions.Compiled);

    private static readonly Regex StartSlashBMarker =
        new Regex(@"\bstart\s+/b\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The look-arounds exclude word characters and hyphens, so a longer name such as
    /// "My-Start-Process" does not match.
    /// </summary>
    private static readonly Regex StartProcessMarker =
        new Regex(@"(?<![\w-])Start-Process(?![\w-])", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The trailing \b rejects longer switches such as "-WaitTimeout" but accepts "-Wait:$true".
    /// </summary>
    private static readonly Regex StartProcessWaitSwitch =
        new Regex(@"(?<![\w-])-Wait\b", RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}

/// <summary>
/// The model's own read of its background work: a probe question asking it to report
/// whether everything it started has finished, and the reader for its marker reply.
/// </summary>
public static class BackgroundWaitProbe
{
    /// <summary>The probe question put to the model when background work is still
    /// outstanding. Single source for every caller that injects it.</summary>
    public static string ProbeText =>
        "Your last turn finished, but you still have background work in flight (a subagent, a "
      + "background script, or a detached process you started). Do NOT start new work. Reply "
      + "with EXACTLY one line and nothing else: `<background-wait>all-done</background-wait>` "
      + "if every background task, subagent, and script you started has fully finished, or "
      + "`<background-wait>still-running</background-wait>` if any is still running.";

    /// <summary>
    /// Whitespace inside the tags is allowed and case is ignored, so "&lt;Background-Wait&gt;
    /// ALL-DONE &lt;/background-wait&gt;" reads as AllDone.
    /// </summary>
    private static readonly Regex MarkerRegex =
        new Regex(@"<background-wait>\s*(all-done|still-running)\s*</background-wait>",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Reads the probe marker out of a model's turn text. The LAST marker wins,
    /// so an earlier marker in the same text cannot shadow a revised answer. No marker →
    /// Unknown: a missing or malformed reply degrades to "no self-report", never to a
    /// forced keep-alive.</summary>
    public static BackgroundWaitMarker TryReadMarker(string? text)
    {
        if (string.IsNullOrEmpty(text)) return BackgroundWaitMarker.Unknown;
        var result = BackgroundWaitMarker.Unknown;
        // Each match overwrites the result, so the last one wins. For example "still-running …
        // all-done" gives AllDone.
        foreach (Match m in MarkerRegex.Matches(text))
        {
            var v = m.Groups[1].Value;
            if (string.Equals(v, "all-done", StringComparison.OrdinalIgnoreCase))
                result = BackgroundWaitMarker.AllDone;
            else if (string.Equals(v, "still-running", StringComparison.OrdinalIgnoreCase))
                result = BackgroundWaitMarker.StillRunning;
        }
        return result;
    }
}
