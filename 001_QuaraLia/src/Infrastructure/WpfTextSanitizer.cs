/*
 * Strips characters out of text before it is shown in WPF. It removes control characters other
 * than tab, newline and carriage return, DEL, the C1 range, U+FFFE and U+FFFF, unpaired
 * surrogates, and supplementary code points ending in FFFE or FFFF. NeedsSanitization scans first,
 * so text that needs no change is returned as the same instance without allocating; only otherwise
 * does SanitizeCore build a filtered copy. The two passes apply identical rules and must be kept
 * in step.
 */
namespace QuaraLia.Infrastructure;

public static class WpfTextSanitizer
{
    public static string? Sanitize(string? text)
    {
        if (text == null)
            return null;
        if (text.Length == 0)
            return text;
        if (!NeedsSanitization(text))
            return text;
        return SanitizeCore(text);
    }

    private static bool NeedsSanitization(string text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1]))
                    return true;
                int cp = char.ConvertToUtf32(c, text[i + 1]);
                // Masking with 0xFFFE catches code points ending in FFFE or FFFF in any plane,
                // such as U+1FFFE or U+10FFFF. U+1F600 gives 0xF600 and passes.
                if ((cp & 0xFFFE) == 0xFFFE)
                    return true;
                // The low half was already checked as part of the pair, so it is skipped.
                i++;
            }
            else if (char.IsLowSurrogate(c))
            {
                return true;
            }
            else if (IsProblematicChar(c))
            {
                return true;
            }
        }
        return false;
    }

    private static string SanitizeCore(string text)
    {
        // The output can only be as long as the input or shorter, so a buffer of the input's
        // length is always big enough.
        char[] buf = new char[text.Length];
        int outLen = 0;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsHighSurrogate(c))
            {
                if (i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    int codePoint = char.ConvertToUtf32(c, text[i + 1]);
                    if ((codePoint & 0xFFFE) == 0xFFFE)
                    {
                        // Skips the low half too, so both halves of the noncharacter pair are
                        // dropped together.
                        i++;
                        continue;
                    }
                    buf[outLen++] = c;
                    buf[outLen++] = text[i + 1];
                    i++;
                }
                // else: lone high surrogate — drop it
            }
            else if (char.IsLowSurrogate(c))
            {
                // Lone low surrogate — drop it
            }
            else if (!IsProblematicChar(c))
            {
                buf[outLen++] = c;
            }
        }
        return new string(buf, 0, outLen);
    }

    private static bool IsProblematicChar(char c)
    {
        if (c < 32 && c != '\t' && c != '\n' && c != '\r')
            return true;
        if (c == 127)
            return true;
        // C1 control characters, U+0080 through U+009F.
        if (c >= 0x80 && c <= 0x9F)
            return true;
        if (c == 0xFFFE || c == 0xFFFF)
            return true;
        return false;
    }
}
