using QuaraLia.Models;

namespace QuaraLia.Services.Highlighting;

/// <summary>
/// Keyword-based Go completion provider. Surfaces Go keywords, builtin
/// functions, snippets, and identifiers found in the document. No LSP required.
///
/// Completions are returned sorted by relevance and limited to 50 items
/// to keep the popup responsive.
/// </summary>
public class GoCompletionProvider : ICompletionProvider
{
    private const int MaxCompletions = 50;

    public CompletionTrigger? GetTriggerForCharacter(char c)
    {
        return c switch
        {
            '.' => CompletionTrigger.Dot,
            _ => null,
        };
    }

    public bool IsIdentifierChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }

    public (int start, string word) GetWordAtCaret(string text, int caretPosition)
    {
        if (caretPosition <= 0 || caretPosition > text.Length)
            return (-1, "");

        // For "fmt.Pr" with caret 6, the scan stops at '.' (index 3), so wordStart is 4 and the
        // prefix is "Pr".
        int start = caretPosition - 1;
        while (start >= 0 && IsIdentifierChar(text[start]))
            start--;

        int wordStart = start + 1;
        // The character before the caret is not an identifier character, so there is no word to
        // complete.
        if (wordStart >= caretPosition)
            return (-1, "");

        return (wordStart, text[wordStart..caretPosition]);
    }

    public List<CompletionItem> GetCompletions(string text, int caretPosition,
        CompletionTrigger trigger, List<SyntaxToken> tokens)
    {
        var (_, prefix) = GetWordAtCaret(text, caretPosition);

        // Dot trigger: return only identifiers (skip keywords/builtins).
        if (trigger == CompletionTrigger.Dot)
        {
            // Dot completions skip prefix filtering and the text-size limit. They are ordered
            // alphabetically only.
            var idents = ExtractIdentifiers(text, tokens);
            idents.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            return idents.Count <= MaxCompletions ? idents : idents.GetRange(0, MaxCompletions);
        }

        // Typing: require at least 2 chars before showing suggestions.
        if (trigger == CompletionTrigger.Typing && prefix.Length < 2)
        {
            return new List<CompletionItem>();
        }

        var results = new List<CompletionItem>();

        // Add keywords, builtins, snippets (static data)
        results.AddRange(s_keywordItems);
        results.AddRange(GoSnippets.All);

        // Add identifiers from the document (for texts up to 200,000 characters)
        if (text.Length <= 200_000)
        {
            results.AddRange(ExtractIdentifiers(text, tokens));
        }

        // Filter by prefix (case-insensitive)
        if (prefix.Length > 0)
        {
            results = results
                .Where(item => item.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Deduplicate by label
        var seen = new Dictionary<string, CompletionItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in results)
        {
            // Keeps the entry with the lowest SortPriority. On a tie, the first one added wins, in
            // the order keywords, snippets, identifiers. Labels differing only in case collapse
            // into one entry.
            if (!seen.TryGetValue(item.Label, out var existing) ||
                item.SortPriority < existing.SortPriority)
            {
                seen[item.Label] = item;
            }
        }

        // Dictionary order is not relied on, because the list is sorted next.
        var deduped = seen.Values.ToList();

        // Sort by priority, then alphabetically
        deduped.Sort((a, b) =>
        {
            int cmp = a.SortPriority.CompareTo(b.SortPriority);
            return cmp != 0 ? cmp : string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
        });

        // Limit results
        return deduped.Count <= MaxCompletions ? deduped : deduped.GetRange(0, MaxCompletions);
    }

    /// <summary>
    /// Must stay above s_keywordItems. Static initializers run in textual order, and
    /// BuildKeywordItems reads this set, so moving it lower leaves it null when the type
    /// initializer runs.
    /// </summary>
    private static readonly HashSet<string> s_snippetLabels = new HashSet<string>(GoSnippets.All.Select(s => s.Label), StringComparer.Ordinal);

    /// <summary>
    /// Extract identifier-like words from the source text as plain identifiers.
    /// Skips strings, comments, and words that are already covered by keywords
    /// or builtins.
    /// </summary>
    private static List<CompletionItem> ExtractIdentifiers(string text, List<SyntaxToken> tokens)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var results = new List<CompletionItem>();

        int tokenIdx = 0;

        int pos = 0;
        int length = text.Length;

        while (pos < length)
        {
            // Advance past tokens that end before the current position
            while (tokenIdx < tokens.Count && tokens[tokenIdx].Start + tokens[tokenIdx].Length <= pos)
                tokenIdx++;

            // Check if current position is inside a token — skip to its end where appropriate
            if (tokenIdx < tokens.Count)
            {
                var token = tokens[tokenIdx];
                // pos can sit in a gap before the next token. In that case it falls through to
                // plain identifier scanning.
                if (pos >= token.Start && pos < token.Start + token.Length)
                {
                    if (token.Type == SyntaxTokenType.String || token.Type == SyntaxTokenType.Comment)
                    {
                        pos = token.Start + token.Length;
                        continue;
                    }
                    if (token.Type == SyntaxTokenType.Keyword ||
                        token.Type == SyntaxTokenType.Builtin ||
                        token.Type == SyntaxTokenType.Preprocessor ||
                        token.Type == SyntaxTokenType.Literal)
                    {
                        pos = token.Start + token.Length;
                        continue;
                    }

                    // TypeName token — add directly without re-scanning
                    if (token.Type == SyntaxTokenType.TypeName)
                    {
                        string tokenWord = text.Substring(token.Start, token.Start + token.Length - token.Start);
                        // TypeName words are not checked against the keyword sets, only against
                        // builtins. Names shorter than two characters are dropped, as in the plain
                        // scan.
                        if (tokenWord.Length >= 2 && !GoTokenizer.BuiltinFunctions.Contains(tokenWord) && seen.Add(tokenWord))
                        {
                            results.Add(new CompletionItem
                            {
                                Label = tokenWord,
                                InsertText = tokenWord,
                                Kind = CompletionItemKind.Identifier,
                                SortPriority = 1,
                            });
                        }
                        pos = token.Start + token.Length;
                        continue;
                    }
                }
            }

            // Scan an identifier: starts with letter or underscore
            char c = text[pos];
            if (char.IsLetter(c) || c == '_')
            {
                int wordStart = pos;
                pos++;
                while (pos < length && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_'))
                    pos++;

                // Single-character names such as loop variables are never offered.
                if (pos - wordStart >= 2)
                {
                    string word = text.Substring(wordStart, pos - wordStart);

                    // Skip if it's a known keyword, builtin, or constant
                    if (!GoTokenizer.Keywords.Contains(word) &&
                        !GoTokenizer.ControlKeywords.Contains(word) &&
                        !GoTokenizer.TypeKeywords.Contains(word) &&
                        !GoTokenizer.LiteralKeywords.Contains(word) &&
                        !GoTokenizer.BuiltinFunctions.Contains(word))
                    {
                        if (seen.Add(word))
                        {
                            results.Add(new CompletionItem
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

        return results;
    }

    private static List<CompletionItem> BuildKeywordItems()
    {
        // Default comparer is ordinal and case-sensitive. A word listed in several tokenizer sets
        // appears only once.
        var keywordSet = new HashSet<string>(GoTokenizer.Keywords);
        keywordSet.UnionWith(GoTokenizer.ControlKeywords);
        keywordSet.UnionWith(GoTokenizer.TypeKeywords);
        keywordSet.UnionWith(GoTokenizer.LiteralKeywords);

        var items = new List<CompletionItem>();

        // Skip keywords that have snippet equivalents (their snippet label is
        // more useful and better styled).
        foreach (string kw in keywordSet)
        {
            // Compared ordinally against snippet labels. A keyword with a matching snippet is
            // offered only as the snippet.
            if (s_snippetLabels.Contains(kw))
                continue;

            bool isType = GoTokenizer.TypeKeywords.Contains(kw);
            var kind = isType ? CompletionItemKind.TypeKeyword : CompletionItemKind.Keyword;
            items.Add(new CompletionItem
            {
                Label = kw,
                InsertText = kw,
                Kind = kind,
                SortPriority = 2,
            });
        }

        // Builtin functions
        foreach (var builtin in GoTokenizer.BuiltinFunctions)
        {
            if (s_snippetLabels.Contains(builtin))
                continue;

            // Builtins reuse the TypeKeyword kind and are told apart by Detail.
            items.Add(new CompletionItem
            {
                Label = builtin,
                InsertText = builtin,
                Kind = CompletionItemKind.TypeKeyword,
                Detail = "builtin",
                SortPriority = 2,
            });
        }

        return items;
    }

    /// <summary>
    /// Built once from the sets above. It relies on s_snippetLabels already being initialized.
    /// </summary>
    private static readonly List<CompletionItem> s_keywordItems = BuildKeywordItems();
}
