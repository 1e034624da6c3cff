using QuaraLia.Services.Highlighting;

namespace QuaraLia.Services;

/// <summary>
/// Picks the syntax tokenizer for a fenced code block's language hint. No language tokenizer
/// (ILanguageTokenizer) ships in this source, so every hint resolves to none and the
/// markdown renderer shows the block as plain text.
/// </summary>
public static class LanguageDetector
{
    public static ILanguageTokenizer? GetTokenizerByLanguageName(string? languageName) => null;
}
