/*
 * Builds Rust completion lists for an editor from keyword items, snippets and identifiers scanned
 * out of the current text, guided by the tokenizer's token list. The word left of the caret
 * becomes the prefix. A dot trigger returns only identifiers, sorted by name. Other triggers
 * filter by prefix, keep one item per case-insensitive label with the lowest SortPriority, and
 * sort by priority and then by label. Results are capped at 50. The keyword items are built once,
 * and s_snippetLabels must stay declared above s_keywordItems because static initializers run in
 * textual order.
 */
using QuaraLia.Models;

namespace QuaraLia.Services.Highlighting;

/// <summary>
/// Completion provider for Rust code editing.
/// Provides keyword completion, snippet expansion, and identifier suggestions.
/// </summary>
public class RustCompletionProvider : ICompletionProvider
{
    /// <summary>
    /// Only '.' opens completion on its own; any other character yields null, meaning no trigger.
    /// </summary>
    public CompletionTrigger? GetTriggerForCharacter(char c)
    {
        if (c == '.') return CompletionTrigger.Dot;
        return null;
    }

    public bool IsIdentifierChar(char c)
        => char.IsLetterOrDigit(c) || c == '_' || c == '!';

    public (int start, string word) GetWordAtCaret(string text, int caretPosition)
    {
        if (caretPosition <= 0 || caretPosition > text.Length)
            return (-1, "");

        // Scans back over identifier characters, '!' included so a macro call such as "name!" is
        // captured, then skips leading '!'. For "x = !foo" with the caret at 8, the scan stops at
        // the space at index 3, start moves to the '!' at 4 and then to 5, and the result is (5,
        // "foo").
        var start = caretPosition - 1;
        while (start >= 0 && IsIdentifierChar(text[start]))
            start--;
        start++;
        // A leading '!' is a logical-not operator, not part of the word.
        while (start < caretPosition && text[start] == '!')
            start++;

        // Reached when the caret follows a non-identifier character or only '!' characters, such
        // as "!!".
        if (start >= caretPosition)
            return (-1, "");

        return (start, text[start..caretPosition]);
    }

    public List<CompletionItem> GetCompletions(
        string text,
        int caretPosition,
        CompletionTrigger trigger,
        List<SyntaxToken> tokens)
    {
        var (_, prefix) = GetWordAtCaret(text, caretPosition);

        // On a dot the prefix is ignored and only identifiers from the text are offered.
        if (trigger == CompletionTrigger.Dot)
        {
            var identifiers = ExtractIdentifiers(text, tokens);
            identifiers.Sort((a, b) =>
                string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            return identifiers.Count > 50 ? identifiers.GetRange(0, 50) : identifiers;
        }

        // Typing needs two characters before suggesting anything, but any other non-dot trigger
        // continues even with an empty prefix and gets the full list.
        if (trigger == CompletionTrigger.Typing && prefix.Length < 2)
            return new List<CompletionItem>();

        var items = new List<CompletionItem>();
        items.AddRange(s_keywordItems);
        items.AddRange(RustSnippets.All);

        // Texts longer than 200000 characters get only keywords and snippets.
        if (text.Length <= 200000)
            items.AddRange(ExtractIdentifiers(text, tokens));

        if (prefix.Length > 0)
        {
            // Both forms are tried, so a prefix of "vec!" matches the "vec!" macro label through
            // "vec!" and an identifier "vector" through "vec".
            var matchPrefix = prefix.TrimEnd('!');
            items = items.Where(item =>
                item.Label.StartsWith(matchPrefix, StringComparison.OrdinalIgnoreCase) ||
                item.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // Keys ignore case, so "Foo" and "foo" collapse into one entry. The smaller SortPriority
        // wins, so an identifier (1) replaces a keyword (2). On a tie the earlier item stays, in
        // the order keywords, snippets, identifiers.
        var deduped = new Dictionary<string, CompletionItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (!deduped.TryGetValue(item.Label, out var existing) ||
                item.SortPriority < existing.SortPriority)
            {
                deduped[item.Label] = item;
            }
        }

        var result = deduped.Values.ToList();
        result.Sort((a, b) =>
        {
            var cmp = a.SortPriority.CompareTo(b.SortPriority);
            return cmp != 0 ? cmp : string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
        });

        return result.Count > 50 ? result.GetRange(0, 50) : result;
    }

    /// <summary>
    /// Extract all unique identifiers from text, skipping comments, strings, and keywords.
    /// Walks the tokens in order with a single positional pointer.
    /// </summary>
    private static List<CompletionItem> ExtractIdentifiers(string text, List<SyntaxToken> tokens)
    {
        // Ordinal set, so identifiers differing only in case are both kept here and merged later
        // by the caller.
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<CompletionItem>();
        int tokenIdx = 0;
        int pos = 0;
        int len = text.Length;

        while (pos < len)
        {
            // The pointer only moves forward, so this relies on tokens being ordered by position.
            // It skips tokens that end at or before pos.
            while (tokenIdx < tokens.Count && tokens[tokenIdx].Start + tokens[tokenIdx].Length <= pos)
                tokenIdx++;

            if (tokenIdx < tokens.Count)
            {
                var t = tokens[tokenIdx];
                // When pos lies in a gap between tokens, or inside a token type not handled below,
                // control falls through to the character scan.
                if (pos >= t.Start && pos < t.Start + t.Length)
                {
                    if (t.Type == SyntaxTokenType.String ||
                        t.Type == SyntaxTokenType.Comment ||
                        t.Type == SyntaxTokenType.Character)
                    {
                        pos = t.Start + t.Length;
                        continue;
                    }
                    if (t.Type == SyntaxTokenType.Keyword ||
                        t.Type == SyntaxTokenType.ControlKeyword ||
                        t.Type == SyntaxTokenType.TypeKeyword ||
                        t.Type == SyntaxTokenType.Literal)
                    {
                        pos = t.Start + t.Length;
                        continue;
                    }
                    // Type names are taken whole. Macro names are left out because they are
                    // already offered as "name!" keyword items.
                    if (t.Type == SyntaxTokenType.TypeName)
                    {
                        var name = text[t.Start..(t.Start + t.Length)];
                        if (name.Length >= 2 &&
                            !RustTokenizer.MacroNames.Contains(name.TrimEnd('!')) &&
                            identifiers.Add(name))
                        {
                            items.Add(new CompletionItem
                            {
                                Label = name,
                                InsertText = name,
                                Kind = CompletionItemKind.Identifier,
                                SortPriority = 1
                            });
                        }
                        pos = t.Start + t.Length;
                        continue;
                    }
                }
            }

            // A word starts with a letter or '_' and continues over letters, digits and '_'. It is
            // kept if it has at least two characters and is not in any tokenizer word set.
            char c = text[pos];
            if (char.IsLetter(c) || c == '_')
            {
                int start = pos;
                pos++;
                while (pos < len && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                    pos++;

                if (pos - start >= 2)
                {
                    var word = text[start..pos];
                    if (!RustTokenizer.Keywords.Contains(word) &&
                        !RustTokenizer.ControlKeywords.Contains(word) &&
                        !RustTokenizer.TypeKeywords.Contains(word) &&
                        !RustTokenizer.LiteralKeywords.Contains(word) &&
                        identifiers.Add(word))
                    {
                        items.Add(new CompletionItem
                        {
                            Label = word,
                            InsertText = word,
                            Kind = CompletionItemKind.Identifier,
                            SortPriority = 1
                        });
                    }
                }
            }
            else
            {
                // Digits and punctuation advance one character, so in "1abc" the '1' is skipped
                // and "abc" is then read as a word.
                pos++;
            }
        }

        return items;
    }

    /// <summary>
    /// Labels of all snippets, used to leave out keyword items whose label a snippet already
    /// provides.
    /// </summary>
    private static readonly HashSet<string> s_snippetLabels = new(RustSnippets.All.Select(s => s.Label), StringComparer.Ordinal);

    private static readonly List<CompletionItem> s_keywordItems = BuildKeywordItems();

    /// <summary>
    /// Keywords, control keywords and literals are merged into one set to remove duplicates. Type
    /// keywords get their own kind, and macro names get '!' appended with Detail "macro". Each of
    /// these items has priority 2.
    /// </summary>
    private static List<CompletionItem> BuildKeywordItems()
    {
        var items = new List<CompletionItem>();
        var allSingleKeywords = new HashSet<string>(RustTokenizer.Keywords);
        allSingleKeywords.UnionWith(RustTokenizer.ControlKeywords);
        allSingleKeywords.UnionWith(RustTokenizer.LiteralKeywords);
        foreach (var kw in allSingleKeywords)
        {
            if (!s_snippetLabels.Contains(kw))
                items.Add(new CompletionItem { Label = kw, InsertText = kw, Kind = CompletionItemKind.Keyword, SortPriority = 2 });
        }
        foreach (var kw in RustTokenizer.TypeKeywords)
        {
            if (!s_snippetLabels.Contains(kw))
                items.Add(new CompletionItem { Label = kw, InsertText = kw, Kind = CompletionItemKind.TypeKeyword, SortPriority = 2 });
        }
        foreach (var macro in RustTokenizer.MacroNames)
        {
            var label = macro + "!";
            if (!s_snippetLabels.Contains(label))
                items.Add(new CompletionItem { Label = label, InsertText = label, Kind = CompletionItemKind.Keyword, Detail = "macro", SortPriority = 2 });
        }
        return items;
    }
}
