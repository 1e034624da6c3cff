using QuaraLia.Services.Highlighting;

namespace QuaraLia.Services;

/// <summary>
/// Picks the syntax tokenizer for a fenced code block's language hint. A hint with no
/// tokenizer resolves to none, and the markdown renderer shows the block as plain text.
/// </summary>
public static class LanguageDetector
{
    public static ILanguageTokenizer? GetTokenizerByLanguageName(string? languageName) =>
        languageName?.Trim().ToLowerInvariant() switch
        {
            "csharp" or "cs" or "c#" => new CSharpTokenizer(),
            "java" => new JavaTokenizer(),
            "javascript" or "js" or "jsx" or "typescript" or "ts" or "tsx" => new JavaScriptTokenizer(),
            "go" or "golang" => new GoTokenizer(),
            "kotlin" or "kt" or "kts" => new KotlinTokenizer(),
            "rust" or "rs" => new RustTokenizer(),
            "swift" => new SwiftTokenizer(),
            _ => null,
        };
}
