namespace QuaraLia.Services.Highlighting;

/// <summary>
/// Lexer shared by the C-family languages: // and /* */ comments, quoted strings (""" blocks
/// too), character literals, numbers, annotations, and words sorted by the language's keyword
/// sets; a capitalized word is a type name. Text it does not classify is PlainText.
/// </summary>
public abstract class CodeTokenizer(
    HashSet<string> keywords,
    HashSet<string> controlKeywords,
    HashSet<string> typeKeywords,
    HashSet<string> literalKeywords) : ILanguageTokenizer
{
    /// <summary>Characters that open a string literal.</summary>
    protected virtual string StringQuotes => "\"";

    /// <summary>String quotes whose strings take no backslash escapes (Go's raw `...`).</summary>
    protected virtual string RawQuotes => "";

    /// <summary>True where a '#' first on its line starts a directive to the line end.</summary>
    protected virtual bool HashDirectives => false;

    protected virtual bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>Type of the word text[start..end]; may move end past a suffix that belongs to it.</summary>
    protected virtual SyntaxTokenType ClassifyWord(string text, int start, ref int end)
    {
        var word = text[start..end];
        if (keywords.Contains(word)) return SyntaxTokenType.Keyword;
        if (controlKeywords.Contains(word)) return SyntaxTokenType.ControlKeyword;
        if (typeKeywords.Contains(word)) return SyntaxTokenType.TypeKeyword;
        if (literalKeywords.Contains(word)) return SyntaxTokenType.Literal;
        return char.IsUpper(word[0]) ? SyntaxTokenType.TypeName : SyntaxTokenType.PlainText;
    }

    public List<SyntaxToken> Tokenize(string text)
    {
        var tokens = new List<SyntaxToken>();
        int len = text.Length, i = 0, plainStart = 0;
        while (i < len)
        {
            int start = i;
            char c = text[i];
            char next = i + 1 < len ? text[i + 1] : '\0';
            var type = SyntaxTokenType.PlainText;
            if (c == '/' && next == '/' || HashDirectives && c == '#' && text[LineStart(text, i)..i].Trim().Length == 0)
            {
                i = text.IndexOf('\n', i) is var nl and >= 0 ? nl : len;
                type = c == '#' ? SyntaxTokenType.Preprocessor : SyntaxTokenType.Comment;
            }
            else if (c == '/' && next == '*')
            {
                i = text.IndexOf("*/", i + 2, StringComparison.Ordinal) is var close and >= 0 ? close + 2 : len;
                type = SyntaxTokenType.Comment;
            }
            else if (c == '@' && next == '"')
            {
                // C# verbatim string: no escapes, "" stands for one quote.
                i += 2;
                while (i < len && (text[i] != '"' || i + 1 < len && text[i + 1] == '"'))
                    i += text[i] == '"' ? 2 : 1;
                i = Math.Min(i + 1, len);
                type = SyntaxTokenType.String;
            }
            else if (c == '@' && (char.IsLetter(next) || next == '_'))
            {
                i++;
                while (i < len && (IsIdentifierChar(text[i]) || text[i] == '.')) i++;
                type = SyntaxTokenType.Preprocessor;
            }
            else if (StringQuotes.Contains(c))
            {
                i = ScanString(text, i);
                type = SyntaxTokenType.String;
            }
            else if (c == '\'' && ScanCharLiteral(text, i) is var charEnd and > 0)
            {
                i = charEnd;
                type = SyntaxTokenType.String;
            }
            else if (char.IsDigit(c))
            {
                while (++i < len && (char.IsLetterOrDigit(text[i]) || text[i] == '_' ||
                       text[i] == '.' && i + 1 < len && char.IsDigit(text[i + 1]))) { }
                type = SyntaxTokenType.Number;
            }
            else if (IsIdentifierChar(c))
            {
                while (++i < len && IsIdentifierChar(text[i])) { }
                type = ClassifyWord(text, start, ref i);
            }
            else
            {
                i++;
            }

            // Plain words and punctuation gather into one PlainText run.
            if (type == SyntaxTokenType.PlainText) continue;
            if (plainStart < start) tokens.Add(new SyntaxToken(plainStart, start - plainStart, SyntaxTokenType.PlainText));
            tokens.Add(new SyntaxToken(start, i - start, type));
            plainStart = i;
        }
        if (plainStart < len) tokens.Add(new SyntaxToken(plainStart, len - plainStart, SyntaxTokenType.PlainText));
        return tokens;
    }

    private static int LineStart(string text, int i) => text.LastIndexOf('\n', Math.Max(i - 1, 0)) + 1;

    /// <summary>End of the string opened at <paramref name="i"/>; an unclosed one ends with its line.</summary>
    private int ScanString(string text, int i)
    {
        char quote = text[i];
        if (quote == '"' && string.CompareOrdinal(text, i, "\"\"\"", 0, 3) == 0)
            return text.IndexOf("\"\"\"", i + 3, StringComparison.Ordinal) is var close and >= 0 ? close + 3 : text.Length;
        bool escapes = !RawQuotes.Contains(quote);
        for (i++; i < text.Length; i++)
        {
            if (escapes && text[i] == '\\') i++;
            else if (text[i] == quote) return i + 1;
            else if (text[i] == '\n' && quote != '`') return i;
        }
        return text.Length;
    }

    /// <summary>End of a character literal ('a', '\n', '\u0041') at <paramref name="i"/>, or -1 (a Rust lifetime 'a).</summary>
    private static int ScanCharLiteral(string text, int i)
    {
        if (i + 3 < text.Length && text[i + 1] == '\\')
        {
            int close = text.IndexOf('\'', i + 3);
            return close > 0 && close - i <= 12 && text.IndexOf('\n', i, close - i) < 0 ? close + 1 : -1;
        }
        int end = i + 2 < text.Length && char.IsSurrogatePair(text[i + 1], text[i + 2]) ? i + 3 : i + 2;
        return end < text.Length && text[end] == '\'' ? end + 1 : -1;
    }
}
