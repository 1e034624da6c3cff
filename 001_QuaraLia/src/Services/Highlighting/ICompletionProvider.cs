using System.Collections.Generic;
using QuaraLia.Models;

namespace QuaraLia.Services.Highlighting;

/// <summary>
/// Language-specific completion service. Provides suggestions based on keywords,
/// built-in symbols, document identifiers, and user-defined symbols.
/// </summary>
public interface ICompletionProvider
{
    /// <summary>Gets completion suggestions for the word at caretPosition.</summary>
    List<CompletionItem> GetCompletions(string text, int caretPosition, CompletionTrigger trigger, List<SyntaxToken> tokens);

    /// <summary>Gets the word being typed at caretPosition, and returns its start position and text.</summary>
    (int start, string word) GetWordAtCaret(string text, int caretPosition);

    /// <summary>Returns the trigger type for a character, or null if the character does not trigger completion.</summary>
    CompletionTrigger? GetTriggerForCharacter(char c) => c == '.' ? CompletionTrigger.Dot : null;

    /// <summary>Returns true if the character is part of an identifier in this language.</summary>
    bool IsIdentifierChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}
