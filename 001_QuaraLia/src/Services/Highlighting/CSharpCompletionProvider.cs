using QuaraLia.Models;

namespace QuaraLia.Services.Highlighting;

/// <summary>
/// Zero-dependency C# identifier completion provider.
/// Extracts identifiers from token list (code text only, skips comments/strings/preprocessor) and merges with keywords.
/// </summary>
public class CSharpCompletionProvider : ICompletionProvider
{
    /// <summary>
    /// Returns the start index and text of the identifier fragment immediately before the caret,
    /// or (-1, "") when there is none.
    /// </summary>
    public (int start, string word) GetWordAtCaret(string text, int caretPosition)
    {
        // A caret at 0 or beyond the text gives no word. A caret equal to text.Length is valid and
        // means the end of the text.
        if (caretPosition <= 0 || caretPosition > text.Length)
            return (-1, "");

        // This walks left over letters, digits and underscores. For example, with "foo.ba" and
        // caret 6 it stops at the dot (index 3), giving (4, "ba").
        int pos = caretPosition - 1;
        while (pos >= 0 && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
            pos--;

        int wordStart = pos + 1;
        // A caret right after a non-word character, such as "foo." with caret 4, gives no word.
        if (wordStart >= caretPosition)
            return (-1, "");

        return (wordStart, text.Substring(wordStart, caretPosition - wordStart));
    }

    /// <summary>
    /// Returns identifier + keyword completion items filtered by prefix typed at caret.
    /// For <see cref="CompletionTrigger.Dot"/>: returns ALL identifiers in document (no prefix filter).
    /// For <see cref="CompletionTrigger.Typing"/>: filters by prefix, requires at least 2 chars typed.
    /// For <see cref="CompletionTrigger.Manual"/>: filters by prefix without a minimum length.
    /// </summary>
    public List<CompletionItem> GetCompletions(string text, int caretPosition, CompletionTrigger trigger, List<SyntaxToken> tokens)
    {
        var (_, prefix) = GetWordAtCaret(text, caretPosition);

        // Dot trigger: return ALL identifiers in the entire document, sorted case-insensitively.
        // No prefix filter — "person." shows Person class.
        if (trigger == CompletionTrigger.Dot)
        {
            // After a dot, the prefix is ignored and keywords and snippets are left out. Only
            // document identifiers are listed, alphabetically, capped at 50.
            var dotIdentifiers = ExtractIdentifiers(text, tokens);
            dotIdentifiers.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            return dotIdentifiers.Count <= 50 ? dotIdentifiers : dotIdentifiers.GetRange(0, 50);
        }

        // Typing: require at least 2 chars of prefix
        if (trigger == CompletionTrigger.Typing && prefix.Length < 2)
            return new List<CompletionItem>();

        // Build merged list: keywords + snippets + identifiers from the document
        var allItems = new List<CompletionItem>(s_keywordItems.Count + CSharpSnippets.All.Count + 256);
        allItems.AddRange(s_keywordItems);
        allItems.AddRange(CSharpSnippets.All);
        // Identifier extraction is skipped for documents over 200,000 characters, leaving only
        // keywords and snippets. The dot path below has no such limit.
        if (text.Length <= 200_000)
            allItems.AddRange(ExtractIdentifiers(text, tokens));

        // Filter by prefix (case-insensitive StartsWith)
        if (prefix.Length > 0)
        {
            allItems = allItems.Where(item =>
                item.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Deduplicate by label — keep the item with the lowest SortPriority
        var deduped = new Dictionary<string, CompletionItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in allItems)
        {
            // The strict less-than means that on equal priority the first item added wins. Items
            // are added as keywords, then snippets, then document identifiers, so that order
            // settles ties.
            if (!deduped.TryGetValue(item.Label, out var existing) ||
                item.SortPriority < existing.SortPriority)
            {
                deduped[item.Label] = item;
            }
        }

        // Convert to list and sort
        var result = deduped.Values.ToList();
        // Lower SortPriority comes first: document identifiers (1), then keywords (2). Labels
        // break ties without regard to case.
        result.Sort((a, b) =>
        {
            var cmp = a.SortPriority.CompareTo(b.SortPriority);
            return cmp != 0
                ? cmp
                : string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
        });

        // Cap at MaxItems
        return result.Count <= 50 ? result : result.GetRange(0, 50);
    }

    /// <summary>
    /// Extracts identifier completion items from tokens (code tokens only — skips
    /// comments, strings, preprocessor and keyword tokens). Returns distinct identifiers
    /// that are NOT C# keywords.
    /// </summary>
    private static List<CompletionItem> ExtractIdentifiers(string text, List<SyntaxToken> tokens)
    {
        // Ordinal here keeps "Foo" and "foo" as separate items. GetCompletions later merges them
        // case-insensitively.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var items = new List<CompletionItem>();
        int i = 0;
        int pos = 0;
        int len = text.Length;

        while (pos < len)
        {
            // Advance token cursor past tokens that end before current position
            while (i < tokens.Count && tokens[i].Start + tokens[i].Length <= pos)
                i++;

            if (i < tokens.Count)
            {
                var tok = tokens[i];
                if (pos >= tok.Start && pos < tok.Start + tok.Length)
                {
                    // Skip non-code tokens: strings, comments, preprocessor
                    if (tok.Type == SyntaxTokenType.String ||
                        (tok.Type >= SyntaxTokenType.Comment && tok.Type <= SyntaxTokenType.Preprocessor))
                    {
                        pos = tok.Start + tok.Length;
                        continue;
                    }

                    // Skip keyword and number tokens
                    if (tok.Type >= SyntaxTokenType.Keyword && tok.Type <= SyntaxTokenType.Number)
                    {
                        pos = tok.Start + tok.Length;
                        continue;
                    }

                    // TypeName tokens are taken whole as identifiers
                    if (tok.Type == SyntaxTokenType.TypeName)
                    {
                        var label = text[tok.Start..(tok.Start + tok.Length)];
                        if (label.Length >= 2 && seen.Add(label))
                        {
                            items.Add(new CompletionItem
                            {
                                Label = label,
                                InsertText = label,
                                Kind = CompletionItemKind.Identifier,
                                SortPriority = 1,
                            });
                        }
                        pos = tok.Start + tok.Length;
                        continue;
                    }
                }
            }

            // Text with no covering token, or a token of another type, is scanned character by
            // character.
            char c = text[pos];

            // A word must start with a letter or underscore. A leading digit is stepped over
            // alone, and scanning resumes at the next character.
            if (char.IsLetter(c) || c == '_')
            {
                int wordStart = pos;
                pos++;
                while (pos < len && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                    pos++;

                int wordLen = pos - wordStart;
                // Single-character names are never offered.
                if (wordLen >= 2)
                {
                    var word = text[wordStart..pos];

                    // Skip C# keywords — they're already in the keyword list
                    if (!CSharpTokenizer.Keywords.Contains(word) &&
                        !CSharpTokenizer.ControlKeywords.Contains(word) &&
                        !CSharpTokenizer.TypeKeywords.Contains(word) &&
                        !CSharpTokenizer.LiteralKeywords.Contains(word))
                    {
                        if (seen.Add(word))
                        {
                            items.Add(new CompletionItem
                            {
                                Label = word,
                                InsertText = word,
                                Kind = CompletionItemKind.Identifier,
                                SortPriority = 1,
                            });
                        }
                    }
                }
            }
            else
            {
                pos++;
            }
        }

        return items;
    }

    /// <summary>
    /// This field must stay declared above s_keywordItems. Static initializers run in textual
    /// order, so BuildKeywordItems reads this set, and it must already be built.
    /// </summary>
    private static readonly HashSet<string> s_snippetLabels = new(
        CSharpSnippets.All.Select(s => s.Label),
        StringComparer.Ordinal);

    private static readonly List<CompletionItem> s_keywordItems = BuildKeywordItems();

    private static List<CompletionItem> BuildKeywordItems()
    {
        var allKeywords = new HashSet<string>(CSharpTokenizer.Keywords);
        allKeywords.UnionWith(CSharpTokenizer.ControlKeywords);
        allKeywords.UnionWith(CSharpTokenizer.TypeKeywords);
        allKeywords.UnionWith(CSharpTokenizer.LiteralKeywords);

        var result = new List<CompletionItem>();
        foreach (var keyword in allKeywords)
        {
            // A keyword that is also a snippet label is left out, so only the snippet appears for
            // that word.
            if (s_snippetLabels.Contains(keyword))
                continue;
            // Type keywords get the Type kind, and everything else gets Keyword. Both kinds share
            // priority 2.
            var kind = CSharpTokenizer.TypeKeywords.Contains(keyword)
                ? CompletionItemKind.Type
                : CompletionItemKind.Keyword;
            result.Add(new CompletionItem
            {
                Label = keyword,
                InsertText = keyword,
                Kind = kind,
                SortPriority = 2,
            });
        }
        return result;
    }
}
