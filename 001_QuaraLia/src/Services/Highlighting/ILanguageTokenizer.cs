namespace QuaraLia.Services.Highlighting;
/// <summary>
/// Breaks one editor line into typed tokens. Implementations must not depend
/// on WPF so they stay unit-testable.
/// </summary>
public interface ILanguageTokenizer
{
    /// <summary>
    /// The full set of tokens covering <paramref name="text"/>, in document
    /// order and with no gaps — concatenating their texts reproduces the line.
    /// </summary>
    List<SyntaxToken> Tokenize(string text);
}
