namespace QuaraLia.Core.Services;

/// <summary>
/// Normalises and renders the CEO's optional handoff instruction.
/// Separated from the delivery composition so the normalisation rules are unit-testable
/// on their own.
/// </summary>
public static class HandoffInstructionRenderer
{
    private const int MaxLength = 2000;

    /// <summary>Prefix of the appended instruction line.</summary>
    public const string Marker = "📌 Finally (from the user): ";

    /// <summary>
    /// Trims surrounding whitespace, normalises the Windows line-ending variants to a bare LF,
    /// and caps the result at <see cref="MaxLength"/> chars (plus an ellipsis). Returns null
    /// if nothing usable remains - the CEO sent only whitespace, or omitted the argument
    /// entirely.
    /// </summary>
    public static string? Normalise(string? instruction)
    {
        if (string.IsNullOrWhiteSpace(instruction)) return null;
        // CRLF is replaced before lone CR. Reversing the order would turn each "\r\n" into two
        // LFs.
        string trimmed = instruction.Trim().Replace("\r\n", "\n").Replace("\r", "\n");
        if (trimmed.Length <= MaxLength) return trimmed;
        // Truncate on a UTF-16 code-unit boundary: never strand a high surrogate without its
        // low half. The ellipsis suffix marks the cut for human readers.
        int cut = MaxLength;
        // The cap counts UTF-16 units. When a surrogate pair straddles the cut, the result keeps
        // 1999 units before the ellipsis instead of 2000.
        if (char.IsHighSurrogate(trimmed[cut - 1])) cut--;
        return trimmed[..cut] + "…";
    }

    /// <summary>
    /// Returns <paramref name="message"/>, with the normalised <paramref name="instruction"/>
    /// appended as its own labelled line when it normalises to something non-empty. The
    /// original message stays an exact prefix of the result.
    /// </summary>
    public static string Append(string message, string? instruction)
    {
        string? normalised = Normalise(instruction);
        // The blank line sets the instruction apart, e.g. "Done" with " hi " gives "Done\n\n📌
        // Finally (from the user): hi".
        return normalised is null ? message : message + "\n\n" + Marker + normalised;
    }
}
