namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Canonical form of the store's path-segment IDs — currently the chat ids that become the
/// per-chat JSON file name.
/// </summary>
public static class ChatIdValidator
{
    /// <summary>Max accepted raw id length.</summary>
    public const int MaxLength = 200;

    /// <summary>
    /// Returns the canonical lowercase-hyphenated <see cref="Guid.ToString()"/> form of
    /// <paramref name="raw"/>, or <c>false</c> for a blank, over-long, or non-GUID value.
    /// </summary>
    public static bool TryNormalize(string? raw, out string normalized)
    {
        // Every false return leaves normalized empty.
        normalized = "";
        if (string.IsNullOrWhiteSpace(raw)) return false;
        if (raw.Length > MaxLength) return false;
        if (!Guid.TryParse(raw, out var g)) return false;
        // Braced, uppercase or unhyphenated spellings of one GUID yield one 36-char lowercase
        // name, so one chat maps to one file.
        normalized = g.ToString("D");
        return true;
    }
}
