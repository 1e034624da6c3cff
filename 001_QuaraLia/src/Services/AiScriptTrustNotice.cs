using QuaraLia.Core.Services;
using QuaraLia.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraLia.Services;

/// <summary>
/// The desktop's one-time-per-app-session count line — shown in the Safety &amp; activity
/// dialog. Whether it was already shown is a single bool supplied by the caller, never
/// recomputed from the count.
/// </summary>
public record AiScriptTrustNotice(bool Show, int NeedTrustCount, int FlaggedCount);

/// <summary>
/// Pure policy (no WPF, no filesystem) — given a snapshot of the deploy scripts
/// plus the known-project list, decides whether the one-time AI-scripts notice should
/// show and what its exact text says.
/// </summary>
public static class AiScriptTrustNoticePolicy
{
    /// <param name="scripts">
    /// Snapshot — the caller is responsible for taking it on the UI thread.
    /// </param>
    /// <param name="knownProjects">
    /// The caller's known-project snapshot, used to flag scripts that reach outside
    /// their own project (see DeployScriptService.ClassifyRetro).
    /// </param>
    /// <param name="alreadyShown">
    /// True once this method has already returned a <c>Show=true</c> result once
    /// during the current app session — the caller owns that flag, not this method.
    /// </param>
    public static AiScriptTrustNotice Evaluate(
        IReadOnlyList<DeployScriptDefinition> scripts,
        IReadOnlyList<QuaraLia.Core.Services.KnownProject>? knownProjects,
        bool alreadyShown)
    {
        int needTrust = 0;
        int flagged = 0;
        // A null scripts list counts as empty, which gives Show=false with both counts 0.
        foreach (DeployScriptDefinition d in scripts ?? Array.Empty<DeployScriptDefinition>())
        {
            // Only scripts that require preview are counted. Flagged is checked only after this,
            // so flaggedCount never exceeds needTrustCount.
            if (!DeployScriptService.RequiresPreview(d)) continue;
            needTrust++;
            if (DeployScriptService.ClassifyRetro(d, knownProjects).Flagged) flagged++;
        }

        // Show depends only on the caller's flag and a non-zero count. With alreadyShown true the
        // counts are still returned, but Show stays false.
        bool show = !alreadyShown && needTrust > 0;
        return new AiScriptTrustNotice(show, needTrust, flagged);
    }

    /// <summary>
    /// Text for a notice that's about to be shown for the first time.
    /// </summary>
    public static string BuildText(int needTrustCount, int flaggedCount)
    {
        // Only a count of exactly 1 takes the singular sentence. Every other value, including 0,
        // takes the plural one.
        string text = needTrustCount == 1
            ? "1 AI-generated deploy script needs a one-time confirmation before it can run — remote runs from the phone or PWA are blocked until then."
            : $"{needTrustCount} AI-generated deploy scripts need a one-time confirmation before they can run — " +
              "remote runs from the phone or PWA are blocked until then.";

        // For example, (3, 1) appends " 1 of them look like they reach outside their own project
        // (marked ⚠)." after the plural sentence.
        if (flaggedCount > 0)
            text += $" {flaggedCount} of them look like they reach outside their own project (marked ⚠).";

        return text;
    }
}
