using System.Text.RegularExpressions;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// The ChatId path-segment allowlist: 1 to 64 ASCII letters, digits, underscores or hyphens, and
/// never an OS reserved device name (con, prn, aux, nul, com1–9, lpt1–9, case-insensitive).
///
/// Output paths are treated as user-steerable: writing under a goals directory is only allowed
/// for a match of this pattern. The allowlist is ASCII-only because a chat id is a component of
/// persisted file names with cross-platform consumers.
/// </summary>
public static class Validation
{
    /// <summary>
    /// The lookahead carries its own $, so only whole reserved names fail: "con" is refused while
    /// "console" passes.
    /// </summary>
    public static readonly Regex ChatIdPattern = new(
        "^(?!(?i:con|prn|aux|nul|com[1-9]|lpt[1-9])$)[0-9a-zA-Z_\\-]{1,64}$",
        RegexOptions.Compiled);
}
