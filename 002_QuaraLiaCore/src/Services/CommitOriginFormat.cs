using System.Text.RegularExpressions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pure string-format helpers for the QuaraLia commit-origin
/// classifier (<see cref="CommitOrigin"/>). Kept Core-only so the host
/// composer and the test suite share one implementation — no host model
/// or service references, no I/O.
///
/// Locked marker invariants:
///   * TrailerValue: "user-manual" / "user-allinone" / "user-chat-action" / "team-auto".
///   * SubjectPrefix: "[user] " / "[team] " (trailing space included so callers
///     can concatenate without re-deriving the separator).
///   * OriginTrailerKey = "QuaraLia-Commit".
///
/// <see cref="Compose"/> adds the <c>Co-Authored-By: Claude</c> trailer line
/// itself when the message does not already end with it.
/// </summary>
public static class CommitOriginFormat
{
    /// <summary>Trailer key (no value separator).</summary>
    public const string OriginTrailerKey = "QuaraLia-Commit";

    /// <summary>Origin → trailer <c>QuaraLia-Commit: &lt;value&gt;</c> tail (no key, no colon).</summary>
    public static string TrailerValue(CommitOrigin origin) => origin switch
    {
        CommitOrigin.UserManual    => "user-manual",
        CommitOrigin.UserAllInOne  => "user-allinone",
        CommitOrigin.UserChatAction => "user-chat-action",
        CommitOrigin.TeamAuto      => "team-auto",
        _                         => throw new ArgumentOutOfRangeException(nameof(origin), origin, "Unknown commit origin."),
    };

    /// <summary>
    /// Origin → Subject-prefix token WITH a trailing space (so callers
    /// concatenate as <c>$"{SubjectPrefix(o)}{message}"</c>). Every origin
    /// other than <see cref="CommitOrigin.TeamAuto"/> is a user origin.
    /// </summary>
    public static string SubjectPrefix(CommitOrigin origin) => origin switch
    {
        CommitOrigin.TeamAuto       => "[team] ",
        _                         => "[user] ",
    };

    /// <summary>
    /// Strips a leading Subject-origin prefix (<c>[user] </c> / <c>[team] </c>) from
    /// <paramref name="subject"/> if present, returning the clean message
    /// otherwise. The original bracket prefix is NOT preserved — the
    /// <c>QuaraLia-Commit:</c> Trailer is the Origin authority.
    /// </summary>
    public static string StripSubjectPrefix(string subject)
    {
        // Null or empty input is returned as is; null stays null.
        if (string.IsNullOrEmpty(subject)) return subject;
        // Known tokens = every token SubjectPrefix() can emit, trailing
        // space stripped. Keeps this helper symmetric with the composer:
        // adding a new CommitOrigin enum member extends this list
        // automatically.
        foreach (var tok in KnownSubjectTokens)
        {
            // Defensive guard: subject must CONTAIN more than the token,
            // followed by a whitespace separator; a bare token is returned
            // unchanged.
            if (subject.Length > tok.Length
                && subject.StartsWith(tok, StringComparison.Ordinal)
                && char.IsWhiteSpace(subject[tok.Length]))
            {
                // Exactly one separator character is skipped. "[team] fix x" becomes "fix x",
                // while "[user]  fix" becomes " fix" and keeps its second space.
                return subject[(tok.Length + 1)..];
            }
        }
        // A token glued to the text, such as "[user]fix", is not treated as a prefix.
        return subject;
    }

    /// <summary>
    /// Prepends the origin prefix to the first (Subject) line of
    /// <paramref name="subjectLine"/> only. If the first line already
    /// starts with a known origin prefix (<c>[user] </c> / <c>[team] </c>),
    /// the input is returned unchanged — caller already staged the
    /// prefix and the composer should not double it.
    ///
    /// Multi-line inputs (subject + blank line + body) keep the rest
    /// verbatim; only the Subject line is touched.
    /// </summary>
    public static string ApplyPrefix(string subjectLine, CommitOrigin origin)
    {
        // A null message is treated as empty, so the result is just the prefix, for example
        // "[user] ".
        var raw = subjectLine ?? string.Empty;
        var newlineIdx = raw.IndexOf('\n');
        var subject = newlineIdx < 0 ? raw : raw[..newlineIdx];

        // Any existing [user] or [team] prefix followed by whitespace, including a tab, wins even
        // when it names a different origin than the one passed in.
        if (PrefixPattern.IsMatch(subject))
            return raw;

        var prefix = SubjectPrefix(origin);
        return prefix + raw;
    }

    /// <summary>
    /// Convenience: applies the prefix to the Subject line AND ensures
    /// the message body contains the <c>QuaraLia-Commit:</c> trailer.
    /// Returns the fully composed commit message.
    ///
    /// Trailer block invariant: the <c>QuaraLia-Commit:</c> line MUST join
    /// the same trailer block as <c>Co-Authored-By: Claude</c> — git
    /// trailer parsers operate on the trailing block as a single paragraph;
    /// a blank line between them splits the block and breaks parsing.
    /// Existing Body content is preserved verbatim above the trailer block.
    ///
    /// Trailer block construction: if the message's trailing block holds
    /// one or more <c>Co-Authored-By:</c> lines, the QuaraLia-Commit: marker
    /// is appended immediately after the last such line, with NO blank line
    /// between them. Otherwise a new block is appended, separated from the
    /// body by exactly one blank line, holding the <c>Co-Authored-By:</c>
    /// line followed by the QuaraLia-Commit: marker.
    /// </summary>
    public static string Compose(string message, CommitOrigin origin)
    {
        // The prefix is applied before the trailer check, so a message that already carries the
        // trailer still gets a subject prefix.
        var prefixed = ApplyPrefix(message ?? string.Empty, origin);

        // Already-stamped guard. The trailer key is unique to this
        // contract, so a hit is sufficient evidence that the caller
        // staged the trailer themselves; idempotent re-stamping would
        // otherwise produce two trailer lines.
        if (OriginTrailerPattern.IsMatch(prefixed))
            return prefixed;

        // TrailerValue throws for an undefined origin value; this is only reached when no trailer
        // is present yet.
        var trailer = $"QuaraLia-Commit: {TrailerValue(origin)}";
        var coAuthored = "Co-Authored-By: Claude <claude@agent.example>";

        // For example, "fix\n\nCo-Authored-By: Claude <…>\n" has the trailer inserted right after
        // the closing '>'. The original trailing "\n" stays at the end.
        var trailerBlockEnd = TrailerBlockCoAuthorEnd(prefixed);
        if (trailerBlockEnd >= 0)
        {
            // Co-Authored-By: line present → append trailer to same block
            // (zero blank line between trailers — git trailer parsers
            // require a contiguous block).
            return prefixed[..trailerBlockEnd] + "\n" + trailer + prefixed[trailerBlockEnd..];
        }

        // No Co-Authored-By: line in the trailing block → separate block
        // by exactly one blank line.
        return prefixed + "\n\n" + coAuthored + "\n" + trailer;
    }

    // -------------------------------------------------------- detection

    // The Core helpers here cover the two host-side composer paths only:
    // prefix application and trailer stamping.

    private static readonly Regex PrefixPattern =
        new(@"^\[(user|team)\]\s", RegexOptions.Compiled);

    /// <summary>
    /// The key must start a line, and any value counts, so an existing trailer with a different
    /// origin value is left untouched.
    /// </summary>
    private static readonly Regex OriginTrailerPattern =
        new(@"(^|\n)" + Regex.Escape(OriginTrailerKey) + @":", RegexOptions.Compiled);

    /// <summary>
    /// Only a line holding exactly this marker, optionally padded with spaces or tabs, matches. The
    /// lookahead leaves the line break unconsumed, so the match ends right at the end of the line.
    /// </summary>
    private static readonly Regex CoAuthorLinePattern =
        new(@"(^|\n)[ \t]*" + Regex.Escape(CoAuthoredBy) + @"[ \t]*(?=\r?\n|$)", RegexOptions.Compiled);

    /// <summary>
    /// A blank line may contain spaces or tabs, and both "\n" and "\r\n" line endings are accepted.
    /// </summary>
    private static readonly Regex BlankLinePattern =
        new(@"\r?\n[ \t]*\r?\n", RegexOptions.Compiled);

    /// <summary>
    /// Co-Authored-By trailer marker, the needle for the end-position probe
    /// in <see cref="TrailerBlockCoAuthorEnd"/>.
    /// </summary>
    private const string CoAuthoredBy = "Co-Authored-By: Claude <claude@agent.example>";

    /// <summary>
    /// Returns the position past the last Co-Authored-By: line (i.e. the
    /// correct insertion point for an additional trailer that should join
    /// the same block), or -1 when there is no Co-Authored-By: line in
    /// <paramref name="message"/> or a blank line follows it (the line is
    /// then not part of the trailing block).
    /// </summary>
    private static int TrailerBlockCoAuthorEnd(string message)
    {
        // Co-Authored-By lines naming anyone else are not matched, so they never anchor the
        // insertion point.
        var matches = CoAuthorLinePattern.Matches(message);
        if (matches.Count == 0) return -1;
        var last = matches[^1];
        var end = last.Index + last.Length;
        // TrimEnd drops trailing blank lines first, so a message ending in "\n\n" still counts the
        // co-author line as part of the trailing block.
        var rest = message[end..].TrimEnd();
        return BlankLinePattern.IsMatch(rest) ? -1 : end;
    }

    /// <summary>
    /// Known Subject-prefix tokens (no trailing space). Derived from the
    /// shared <see cref="SubjectPrefix"/> helper so a future
    /// <see cref="CommitOrigin"/> enum member extends this list automatically —
    /// single source of truth for the prefix vocabulary.
    /// </summary>
    private static readonly string[] KnownSubjectTokens =
        Enum.GetValues<CommitOrigin>()
            .Select(o => SubjectPrefix(o).TrimEnd())
            .Distinct()
            .ToArray();
}
