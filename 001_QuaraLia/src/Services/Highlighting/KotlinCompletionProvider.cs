/*
 * Builds Kotlin completion lists by merging fixed keyword and snippet items with identifiers
 * scanned from the document text. The syntax tokens steer that scan past strings, comments and
 * function-name tokens. A dot trigger returns only document identifiers, in alphabetical order. A
 * typing trigger needs a prefix of at least two characters; the merged candidates are then
 * filtered by that prefix, deduplicated case-insensitively by label, ordered by SortPriority and
 * then label, and capped at 50. The keyword items are built once, in a static field, and exclude
 * any word that already exists as a snippet label.
 */
using QuaraLia.Models;

namespace QuaraLia.Services.Highlighting;

/// <summary>
/// Kotlin-specific auto-completion provider.
/// Provides Kotlin keywords, types, and code snippets.
/// </summary>
public class KotlinCompletionProvider : ICompletionProvider
{
    public CompletionTrigger? GetTriggerForCharacter(char c)
    {
        return c == '.' ? CompletionTrigger.Dot : null;
    }

    public bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';

    /// <summary>
    /// Walks left from the caret over identifier characters. For example, with "val foo" and caret
    /// 7, start stops at index 3 (the space), so the result is (4, "foo"). A caret at 0, past the
    /// end, or just after a non-identifier character yields (-1, "").
    /// </summary>
    public (int start, string word) GetWordAtCaret(string text, int caretPosition)
    {
        if (caretPosition <= 0 || caretPosition > text.Length)
            return (-1, "");

        int start = caretPosition - 1;
        while (start >= 0 && IsIdentifierChar(text[start]))
            start--;
        int identStart = start + 1;

        if (identStart >= caretPosition)
            return (-1, "");

        return (identStart, text[identStart..caretPosition]);
    }

    public List<CompletionItem> GetCompletions(string text, int caretPosition, CompletionTrigger trigger, List<SyntaxToken> tokens)
    {
        // At a dot the word is usually empty, and the dot branch ignores it, so identifiers are
        // not filtered there.
        var (_, prefix) = GetWordAtCaret(text, caretPosition);

        // Dot-trigger: only show identifiers from the document
        if (trigger == CompletionTrigger.Dot)
        {
            var items = ExtractIdentifiers(text, tokens);
            items.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            return items.Count > 50 ? items.GetRange(0, 50) : items;
        }

        // Typing trigger: Kotlin requires only 2 chars (shorter keywords/snippets)
        if (trigger == CompletionTrigger.Typing && prefix.Length < 2)
            return [];

        var all = new List<CompletionItem>();

        all.AddRange(s_keywordItems);
        all.AddRange(KotlinSnippets.All);

        // Identifiers — skip for large files to keep completion instant
        if (text.Length <= 200_000)
            all.AddRange(ExtractIdentifiers(text, tokens));

        // An empty prefix, reachable for non-typing triggers, keeps every candidate.
        if (prefix.Length > 0)
            all = all.Where(item => item.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

        // Labels that differ only in case collapse into one entry, and the item with the lower
        // SortPriority wins. A document identifier (1) therefore replaces a keyword (2) of the
        // same spelling. On equal priority the first item added stays.
        var seen = new Dictionary<string, CompletionItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in all)
        {
            if (!seen.TryGetValue(item.Label, out var existing) || item.SortPriority < existing.SortPriority)
                seen[item.Label] = item;
        }

        var sorted = seen.Values.ToList();
        sorted.Sort((a, b) =>
        {
            int cmp = a.SortPriority.CompareTo(b.SortPriority);
            return cmp != 0 ? cmp : string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
        });

        return sorted.Count > 50 ? sorted.GetRange(0, 50) : sorted;
    }

    /// <summary>
    /// Uses one token cursor that only moves forward, so tokens must be ordered by Start for the
    /// overlap checks to find the token covering position i. Words are deduplicated with
    /// case-sensitive comparison here; case-insensitive merging happens later in GetCompletions.
    /// </summary>
    private static List<CompletionItem> ExtractIdentifiers(string text, List<SyntaxToken> tokens)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<CompletionItem>();
        int tok = 0, i = 0, len = text.Length;

        while (i < len)
        {
            while (tok < tokens.Count && tokens[tok].Start + tokens[tok].Length <= i) tok++;

            if (tok < tokens.Count)
            {
                var t = tokens[tok];
                if (i >= t.Start && i < t.Start + t.Length)
                {
                    // Skip strings and comments entirely
                    if (t.Type is SyntaxTokenType.String or
                        SyntaxTokenType.Comment)
                    {
                        i = t.Start + t.Length;
                        continue;
                    }
                    // Skip function name tokens
                    if (t.Type is SyntaxTokenType.TopLevelFunction or SyntaxTokenType.CompanionExtensionFunction
                              or SyntaxTokenType.FunctionDeclaration or SyntaxTokenType.TestFunction)
                    {
                        i = t.Start + t.Length;
                        continue;
                    }
                    // Type names are taken from the token span as a whole instead of being
                    // rescanned. Unlike plain words, they are not checked against the keyword
                    // sets.
                    if (t.Type == SyntaxTokenType.TypeName)
                    {
                        var name = text[t.Start..(t.Start + t.Length)];
                        if (name.Length >= 2 && seen.Add(name))
                            result.Add(new() { Label = name, InsertText = name, Kind = CompletionItemKind.Identifier, SortPriority = 1 });
                        i = t.Start + t.Length;
                        continue;
                    }
                }
            }

            char c = text[i];
            // Positions not covered by a handled token fall through to here. Words shorter than
            // two characters are dropped.
            if (char.IsLetter(c) || c == '_')
            {
                int identStart = i++;
                while (i < len && (char.IsLetterOrDigit(text[i]) || text[i] == '_')) i++;

                if (i - identStart >= 2)
                {
                    var word = text[identStart..i];
                    if (!KotlinTokenizer.Keywords.Contains(word) &&
                        !KotlinTokenizer.ControlKeywords.Contains(word) &&
                        !KotlinTokenizer.TypeKeywords.Contains(word) &&
                        !KotlinTokenizer.LiteralKeywords.Contains(word) &&
                        seen.Add(word))
                        result.Add(new() { Label = word, InsertText = word, Kind = CompletionItemKind.Identifier, SortPriority = 1 });
                }
            }
            else
            {
                i++;
            }
        }

        return result;
    }

    private static List<CompletionItem> BuildKeywordItems()
    {
        var items = new List<CompletionItem>();

        // Union of the sets collapses words that appear in more than one keyword set. Type
        // keywords are added afterwards with their own kind.
        var keywords = new HashSet<string>(KotlinTokenizer.Keywords);
        keywords.UnionWith(KotlinTokenizer.ControlKeywords);
        keywords.UnionWith(KotlinTokenizer.LiteralKeywords);

        foreach (var kw in keywords)
        {
            if (!s_snippetLabels.Contains(kw))
                items.Add(new() { Label = kw, InsertText = kw, Kind = CompletionItemKind.Keyword, SortPriority = 2 });
        }

        foreach (var type in KotlinTokenizer.TypeKeywords)
        {
            if (!s_snippetLabels.Contains(type))
                items.Add(new() { Label = type, InsertText = type, Kind = CompletionItemKind.TypeKeyword, SortPriority = 2 });
        }

        return items;
    }

    /// <summary>
    /// Must stay declared above s_keywordItems, because static initializers run in textual order.
    /// BuildKeywordItems reads this set, and it would still be null if the order were reversed.
    /// </summary>
    private static readonly HashSet<string> s_snippetLabels =
        new(KotlinSnippets.All.Select(s => s.Label), StringComparer.Ordinal);

    private static readonly List<CompletionItem> s_keywordItems = BuildKeywordItems();
}
