/*
 * Builds the Java completion list that GetCompletions returns, capped at 50 entries. A dot trigger
 * returns only identifiers found in the document, sorted by name. Other triggers combine three
 * sources: cached keyword items at priority 2, JavaSnippets.All, and document identifiers at
 * priority 1. These are filtered by the word before the caret, merged case-insensitively, and
 * sorted by priority and then label. ExtractIdentifiers walks the text and the token list side by
 * side, so it can skip strings, comments and keywords.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuaraLia.Models;

namespace QuaraLia.Services.Highlighting;

/// <summary>
/// Completion provider for Java.
///
/// Sources:
/// 1. Java keywords (filtered by prefix)
/// 2. Type keywords (classes, primitives) — marked as Type kind
/// 3. Snippet items
/// 4. Document identifiers from tokenized source (user classes, variables, methods)
///
/// Java-specific: $ is valid in identifiers.
/// </summary>
public class JavaCompletionProvider : ICompletionProvider
{
    /// <summary>
    /// This set must be declared before s_keywordItems. Static initializers run in textual order,
    /// and BuildKeywordItems reads this set while building the keyword list.
    /// </summary>
    private static readonly HashSet<string> s_snippetLabels = new(
        JavaSnippets.All.Select(s => s.Label), StringComparer.Ordinal);
    private static readonly List<CompletionItem> s_keywordItems = BuildKeywordItems();

    public CompletionTrigger? GetTriggerForCharacter(char c) => c switch
    {
        '.' => CompletionTrigger.Dot,
        _ => null
    };

    public bool IsIdentifierChar(char c) =>
        char.IsLetterOrDigit(c) || c == '_' || c == '$';

    /// <summary>
    /// Walks back from the character before the caret while characters are identifier characters.
    /// For example, "int fooBar" with the caret at 10 walks from 9 down to the space at 3 and
    /// returns (4, "fooBar").
    /// </summary>
    public (int start, string word) GetWordAtCaret(string text, int caretPosition)
    {
        // A caret at 0 or beyond the end has no character before it to read.
        if (caretPosition <= 0 || caretPosition > text.Length)
            return (-1, "");

        var start = caretPosition - 1;
        while (start >= 0 && IsIdentifierChar(text[start]))
            start--;

        var wordStart = start + 1;
        // The character before the caret is not an identifier character, for example after "." or
        // a space, so there is no word.
        if (wordStart >= caretPosition)
            return (-1, "");

        return (wordStart, text[wordStart..caretPosition]);
    }

    public List<CompletionItem> GetCompletions(string text, int caretPosition,
        CompletionTrigger trigger, List<SyntaxToken> tokens)
    {
        var (wordStart, prefix) = GetWordAtCaret(text, caretPosition);

        // A dot trigger ignores the prefix and scans the whole document for identifiers on every
        // call.
        if (trigger == CompletionTrigger.Dot)
        {
            // After a dot — show all document identifiers, no prefix required
            var dotIdentifiers = ExtractIdentifiers(text, tokens);
            dotIdentifiers.Sort((a, b) => string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase));
            return dotIdentifiers.Count > 50 ? dotIdentifiers.GetRange(0, 50) : dotIdentifiers;
        }

        // Typing needs at least two characters before suggestions appear. Any other trigger
        // continues even with an empty prefix, and then nothing is filtered out.
        if (trigger == CompletionTrigger.Typing && prefix.Length < 2)
            return [];

        // Always start from prebuilt keyword + snippet items
        var items = new List<CompletionItem>(s_keywordItems);
        items.AddRange(JavaSnippets.All);

        // Skip identifier extraction for large files
        if (text.Length <= 200_000)
            items.AddRange(ExtractIdentifiers(text, tokens));

        // Filter by prefix
        if (prefix.Length > 0)
            items = items.Where(item =>
                item.Label.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();

        // Deduplicate by label (keep highest-priority entry)
        var deduped = new Dictionary<string, CompletionItem>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            if (!deduped.TryGetValue(item.Label, out var existing) || item.SortPriority < existing.SortPriority)
                deduped[item.Label] = item;
        }

        var result = deduped.Values.ToList();
        // Identifiers (1) sort ahead of keywords (2), and labels are alphabetical within each
        // priority. The cap of 50 is applied after sorting.
        result.Sort((a, b) =>
        {
            var cmp = a.SortPriority.CompareTo(b.SortPriority);
            return cmp != 0 ? cmp : string.Compare(a.Label, b.Label, StringComparison.OrdinalIgnoreCase);
        });

        return result.Count > 50 ? result.GetRange(0, 50) : result;
    }

    /// <summary>
    /// Relies on the tokens being ordered by Start, because tokenIdx only ever moves forward. Text
    /// not covered by any token is scanned character by character. "seen" is ordinal, so "Foo" and
    /// "foo" both come out here; GetCompletions merges them later.
    /// </summary>
    private static List<CompletionItem> ExtractIdentifiers(string text, List<SyntaxToken> tokens)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var results = new List<CompletionItem>();

        var tokenIdx = 0;
        var pos = 0;
        var end = text.Length;

        while (pos < end)
        {
            // Drops tokens that end at or before pos, so tokenIdx points at the first token that
            // could contain pos.
            while (tokenIdx < tokens.Count && tokens[tokenIdx].Start + tokens[tokenIdx].Length <= pos)
                tokenIdx++;

            if (tokenIdx < tokens.Count)
            {
                var tok = tokens[tokenIdx];
                // When pos lies in a gap between tokens, this test fails and the raw scan below
                // handles the character.
                if (pos >= tok.Start && pos < tok.Start + tok.Length)
                {
                    if (tok.Type is SyntaxTokenType.String or SyntaxTokenType.Comment)
                    {
                        pos = tok.Start + tok.Length;
                        continue;
                    }

                    if (tok.Type is SyntaxTokenType.Keyword or SyntaxTokenType.ControlKeyword or SyntaxTokenType.TypeKeyword
                        or SyntaxTokenType.Literal or SyntaxTokenType.Preprocessor)
                    {
                        pos = tok.Start + tok.Length;
                        continue;
                    }

                    // TypeName tokens are taken whole, as long as they are at least two characters
                    // long.
                    if (tok.Type == SyntaxTokenType.TypeName)
                    {
                        var word = text[tok.Start..(tok.Start + tok.Length)];
                        if (word.Length >= 2 && seen.Add(word))
                            results.Add(new CompletionItem
                            {
                                Label = word,
                                InsertText = word,
                                Kind = CompletionItemKind.Identifier,
                                SortPriority = 1
                            });
                        pos = tok.Start + tok.Length;
                        continue;
                    }
                }
            }

            // Identifiers start with a letter, "_" or "$". In "123abc", the digits are stepped
            // over one at a time and then "abc" is read as a word.
            var ch = text[pos];
            // Java: identifiers may contain $
            if (char.IsLetter(ch) || ch == '_' || ch == '$')
            {
                var wordStart = pos;
                pos++;
                while (pos < end && (char.IsLetterOrDigit(text[pos]) || text[pos] == '_' || text[pos] == '$'))
                    pos++;

                // Single-character names such as "i" or "x" are never offered.
                if (pos - wordStart >= 2)
                {
                    var word = text[wordStart..pos];
                    if (!JavaTokenizer.Keywords.Contains(word) &&
                        !JavaTokenizer.ControlKeywords.Contains(word) &&
                        !JavaTokenizer.TypeKeywords.Contains(word) &&
                        !JavaTokenizer.LiteralKeywords.Contains(word) &&
                        seen.Add(word))
                    {
                        results.Add(new CompletionItem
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
                pos++;
            }
        }

        return results;
    }

    /// <summary>
    /// Merges the four tokenizer sets into one set of unique words. A word that is also a snippet
    /// label is skipped, so only the snippet is offered for it. Words in TypeKeywords get the Type
    /// kind, and every item gets priority 2.
    /// </summary>
    private static List<CompletionItem> BuildKeywordItems()
    {
        var allKeywords = new HashSet<string>(JavaTokenizer.Keywords);
        allKeywords.UnionWith(JavaTokenizer.ControlKeywords);
        allKeywords.UnionWith(JavaTokenizer.TypeKeywords);
        allKeywords.UnionWith(JavaTokenizer.LiteralKeywords);

        var items = new List<CompletionItem>();
        foreach (var word in allKeywords)
        {
            if (s_snippetLabels.Contains(word)) continue;
            var kind = JavaTokenizer.TypeKeywords.Contains(word)
                ? CompletionItemKind.Type
                : CompletionItemKind.Keyword;
            items.Add(new CompletionItem
            {
                Label = word,
                InsertText = word,
                Kind = kind,
                SortPriority = 2
            });
        }
        return items;
    }
}
