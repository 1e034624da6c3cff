using System.Globalization;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Single source of truth for the length bounds enforced on the free-text fields users can type
/// into tasks, shared by the server-side acceptance checks and the client-side caps so the two
/// ends cannot drift.
/// </summary>
public static class TeamTaskLimits
{
    /// <summary>
    /// Maximum length of the typed backlog idea — the server-side acceptance cap.
    /// </summary>
    public const int MaxRawIdeaLength = 50_000;

    /// <summary>
    /// Tighter cap for the List/Show paths that ship the raw idea as a preview.
    /// </summary>
    public const int RemoteListRawIdeaLength = 2_000;

    /// <summary>
    /// Maximum length of a feature's phase plan when it is prepended to a pipeline prompt.
    /// </summary>
    public const int PromptPhasePlanLength = 3150;

    /// <summary>
    /// Maximum length of a feature's acceptance criteria when spliced into a pipeline prompt.
    /// </summary>
    public const int PromptAcceptanceCriteriaLength = 1_000;

    /// <summary>
    /// Reserve for the fixed launch scaffolding of a child process's command line, kept below the
    /// Windows command-line length limit.
    /// </summary>
    public const int CommandLineOverheadReserve = 512;

    /// <summary>
    /// Maximum length of a feature title rendered into any user-visible preview.
    /// </summary>
    public const int TitlePreviewLength = 120;

    /// <summary>
    /// Cuts <paramref name="value"/> to at most <paramref name="maxLength"/> characters, appending
    /// the "... (truncated)" suffix when — and only when — a cut actually happened.
    /// </summary>
    public static string? TruncateForRemote(string? value, int maxLength)
    {
        if (value == null) return null;
        // A value of exactly maxLength is returned unchanged. A cut result exceeds maxLength by
        // the 15-char suffix, so a 2,000 cap can return up to 2,015 chars.
        if (value.Length <= maxLength) return value;
        return value[..SafeCut(value, maxLength)] + "... (truncated)";
    }

    /// <summary>
    /// Prompt-side clipper: cuts <paramref name="value"/> to at most <paramref name="maxLength"/>
    /// characters without a suffix; a null value becomes the empty string.
    /// </summary>
    public static string ClipForPrompt(string? value, int maxLength)
    {
        if (value is null) return "";
        if (value.Length <= maxLength) return value;
        // When SafeCut backs off, the result is maxLength - 1 chars long.
        return value[..SafeCut(value, maxLength)];
    }

    /// <summary>
    /// Backs a cut point off one char when it would otherwise split a surrogate pair — the
    /// maxLength-char prefix ends on a high surrogate, so the low surrogate that completes the
    /// pair would otherwise be dropped, leaving a lone unpaired surrogate in the output.
    /// </summary>
    private static int SafeCut(string value, int maxLength) =>
        maxLength > 0 && char.IsHighSurrogate(value[maxLength - 1]) ? maxLength - 1 : maxLength;

    /// <summary>Title clipped to <see cref="TitlePreviewLength"/> with a "…" suffix, internal
    /// newlines collapsed to spaces first.</summary>
    [return: System.Diagnostics.CodeAnalysis.NotNullIfNotNull(nameof(title))]
    public static string? ClipTitle(string? title)
    {
        // Null and empty come back as they were, which the NotNullIfNotNull contract depends on.
        if (string.IsNullOrEmpty(title)) return title;
        // Newlines are collapsed before the length test so the count matches the displayed single
        // line. "\r\n" becomes one space, not two.
        var collapsed = title.ReplaceLineEndings(" ");
        if (collapsed.Length <= TitlePreviewLength) return collapsed;
        // SafeCut, not the raw TitlePreviewLength index — a prefix ending on a high surrogate
        // would otherwise drop the low surrogate that completes the pair.
        return collapsed[..SafeCut(collapsed, TitlePreviewLength)] + "…";
    }

    /// <summary>
    /// <see cref="ClipTitle"/>-derived one-line preview of a feature: its title, else its raw
    /// idea, else "(untitled)".
    /// </summary>
    public static string OneLineTitle(QuaraLia.Core.Models.BacklogFeature f) =>
        ClipTitle(!string.IsNullOrWhiteSpace(f.Title) ? f.Title
                : !string.IsNullOrWhiteSpace(f.RawIdea) ? f.RawIdea
                : "(untitled)");

    /// <summary><see cref="MaxRawIdeaLength"/>'s own "N0" rendering, formatted once.</summary>
    public static readonly string MaxRawIdeaLengthText = MaxRawIdeaLength.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary><see cref="RemoteListRawIdeaLength"/>'s own "N0" rendering, formatted once.</summary>
    public static readonly string RemoteListRawIdeaLengthText = RemoteListRawIdeaLength.ToString("N0", CultureInfo.InvariantCulture);
}
