using System;
using System.Collections.Generic;
using System.Linq;
using QuaraLia.Models;

namespace QuaraLia.Services.Highlighting;

/// <summary>
/// Swift language code completion provider. Provides keywords, snippets,
/// type keywords, and document identifier extraction.
/// </summary>
public class SwiftCompletionProvider : ICompletionProvider
{
    /// <summary>
    /// This must stay above s_keywordItems, because static initializers run in textual order and
    /// BuildKeywordItems reads this set; if the order were swapped it would still be null.
    /// </summary>
    private static readonly HashSet<string> s_snippetLabels = new(
        SwiftSnippets.All.Select(s => s.Label), StringComparer.Ordinal);

    /// <summary>
    /// Pre-built completion items for Swift keywords (control + type + literal).
    /// Shared across all GetCompletions calls since these never change.
    /// </summary>
    private static readonly List<CompletionItem> s_keywordItems = BuildKeywordItems();

    public CompletionTrigger? GetTriggerForCharacter(char c)
    {
        // Trigger after typing a dot for member access completions.
        if (c == '.')
            return CompletionTrigger.Dot;

        return null;
    }

    public bool IsIdentifierChar(char c)
    {
        return char.IsLetterOrDigit(c) || c == '_';
    }

    public (int start, string word) GetWordAtCaret(string text, int caretPosition)
    {
        if (caretPosition <= 0 || caretPosition > text.Length)
            return (-1, "");

        int start = caretPosition - 1;
        // For example, in "let ab" with the caret at 6, this walks back to 3, so start becomes 4
        // and the prefix is "ab".
        while (start >= 0 && IsIdentifierChar(text[start]))
            start--;

        start++; // move back to first identifier char

        // A caret right after a non-identifier character gives an empty prefix.
        if (start >= caretPosition)
            return (-1, "");

        return (start, text[start..caretPosition]);
    }

    public List<CompletionItem> GetCompletions(string text, int caretPosition,
        CompletionTrigger trigger, List<SyntaxToken> tokens)
    {
        var (_, prefix) = GetWordAtCaret(text, caretPosition);

        if (trigger == CompletionTrigger.Dot)
        {
            // After dot: only identifiers from the document.
            var items = ExtractIdentifiers(text, tokens);
            items.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            // Dot results are not filtered by prefix and are ordered by label alone.
            return items.Count > 50 ? items.GetRange(0, 50) : items;
        }

        // Typing trigger: minimum 2 chars.
        if (trigger == CompletionTrigger.Typing && prefix.Length < 2)
            return new List<CompletionItem>();

        // This is a fresh list, so neither filtering nor sorting touches the shared
        // s_keywordItems.
        List<CompletionItem> candidates = new();

        // Pre-built keyword items (reused across calls).
        candidates.AddRange(s_keywordItems);

        // Snippet completions (shared static instances).
        candidates.AddRange(SwiftSnippets.All);

        // Document identifiers.
        if (text.Length <= 200000)
        {
            // Text longer than 200000 characters skips this scan, but keywords and snippets are
            // still offered.
            var docItems = ExtractIdentifiers(text, tokens);
            candidates.AddRange(docItems);
        }

        // Filter by prefix (case-insensitive).
        if (prefix.Length > 0)
        {
            // With an empty prefix, for example an explicit invoke, every candidate passes.
            candidates = candidates
                .Where(item =>
                    item.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }

        // Deduplicate by label, keeping the higher-priority item.
        Dictionary<string, CompletionItem> unique = new(StringComparer.OrdinalIgnoreCase);
        // Ties keep the first item seen, so order matters: keywords, then snippets, then document
        // words. Labels differing only in case, such as "Foo" and "foo", collapse into one entry.
        foreach (var item in candidates)
            if (!unique.TryGetValue(item.Label, out var existing) ||
                item.SortPriority < existing.SortPriority)
                unique[item.Label] = item;

        var result = unique.Values.ToList();

        // Sort by SortPriority, then alphabetically.
        result.Sort((a, b) =>
        {
            // Lower numbers come first, so document words (1) rank above keywords (2).
            int cmp = a.SortPriority.CompareTo(b.SortPriority);
            return cmp != 0
                ? cmp
                : string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
        });

        // Truncation happens after sorting, so the 50 best-ranked items survive.
        return result.Count > 50 ? result.GetRange(0, 50) : result;
    }

    /// <summary>
    /// Extracts unique identifiers from the token list, filtering out keywords,
    /// strings, comments, and numbers. Words must be at least 2 characters long.
    /// </summary>
    private static List<CompletionItem> ExtractIdentifiers(
        string text, List<SyntaxToken> tokens)
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        List<CompletionItem> result = new();

        // Extract identifiers from non-keyword, non-string, non-comment,
        // non-number tokens.
        int ti = 0;
        int i = 0;
        int textLength = text.Length;

        while (i < textLength)
        {
            // Advance token pointer to find current position.
            while (ti < tokens.Count && tokens[ti].Start + tokens[ti].Length <= i)
                ti++;

            if (ti < tokens.Count)
            {
                var tok = tokens[ti];
                // A position in a gap between tokens, or inside a token type not listed below,
                // falls through to the character scan.
                if (i >= tok.Start && i < tok.Start + tok.Length)
                {
                    // We are inside this token. Check its type.
                    switch (tok.Type)
                    {
                        case SyntaxTokenType.String:
                        case SyntaxTokenType.Comment:
                        case SyntaxTokenType.Number:
                            // Skip non-identifier tokens.
                            i = tok.Start + tok.Length;
                            continue;

                        case SyntaxTokenType.Keyword:
                        case SyntaxTokenType.TypeKeyword:
                        case SyntaxTokenType.Operator:
                        case SyntaxTokenType.Literal:
                            // Keywords and types are already in completions;
                            // do not include them as identifiers.
                            i = tok.Start + tok.Length;
                            continue;

                        case SyntaxTokenType.TypeName:
                            // Capitalized identifiers are type names.
                            string typeWord = text[tok.Start..(tok.Start + tok.Length)];
                            if (typeWord.Length >= 2 && seen.Add(typeWord))
                                result.Add(new CompletionItem
                                {
                                    Label = typeWord,
                                    InsertText = typeWord,
                                    Kind = CompletionItemKind.Identifier,
                                    SortPriority = 1
                                });
                            i = tok.Start + tok.Length;
                            continue;
                    }
                }
            }

            // Not inside a known token, or identifier token.
            // Check if this is a word start.
            char c = text[i];
            if (char.IsLetter(c) || c == '_')
            {
                int start = i;
                i++;
                // This scan follows characters, not token bounds, so a word can run on into the
                // next token.
                while (i < textLength && (char.IsLetterOrDigit(text[i]) || text[i] == '_'))
                    i++;

                // Single-letter words such as "i" or "x" are never offered.
                if (i - start >= 2)
                {
                    string word = text[start..i];
                    // Keywords are checked again because untokenized text can still contain them.
                    if (!SwiftTokenizer.Keywords.Contains(word) &&
                        !SwiftTokenizer.ControlKeywords.Contains(word) &&
                        !SwiftTokenizer.TypeKeywords.Contains(word) &&
                        !SwiftTokenizer.LiteralKeywords.Contains(word) &&
                        seen.Add(word))
                    {
                        result.Add(new CompletionItem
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
                i++;
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the shared completion items for Swift keywords, control keywords,
    /// literal keywords, and type keywords. Snippets with the same label are
    /// excluded so they are not duplicated.
    /// </summary>
    private static List<CompletionItem> BuildKeywordItems()
    {
        List<CompletionItem> items = new();

        // Keywords (but skip ones already covered by snippets).
        HashSet<string> allKeywords = new(SwiftTokenizer.Keywords);
        // The union removes words shared between these keyword sets.
        allKeywords.UnionWith(SwiftTokenizer.ControlKeywords);
        allKeywords.UnionWith(SwiftTokenizer.LiteralKeywords);

        foreach (string kw in allKeywords)
        {
            if (!s_snippetLabels.Contains(kw))
            {
                items.Add(new CompletionItem
                {
                    Label = kw,
                    InsertText = kw,
                    Kind = CompletionItemKind.Keyword,
                    SortPriority = 2
                });
            }
        }

        // A word in both TypeKeywords and the other sets is added twice. The label dedupe in
        // GetCompletions keeps only the first one.
        foreach (string kw in SwiftTokenizer.TypeKeywords)
        {
            if (!s_snippetLabels.Contains(kw))
            {
                items.Add(new CompletionItem
                {
                    Label = kw,
                    InsertText = kw,
                    Kind = CompletionItemKind.TypeKeyword,
                    SortPriority = 2
                });
            }
        }

        return items;
    }
}
