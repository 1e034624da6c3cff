namespace QuaraLia.Services.Highlighting;
/// <summary>
/// Category of a highlighted span. Language-agnostic on purpose: a
/// <c>if</c> in C# and a <c>for</c> in XAML are both
/// <see cref="ControlKeyword"/>, so each language's mapping lives in exactly
/// one place and the WPF colourizer carries no language knowledge.
/// </summary>
public enum SyntaxTokenType
{
    /// <summary>
    /// Every span gets some type, because the tokens of a line leave no gaps.
    /// </summary>
    PlainText,
    Keyword,
    /// <summary>
    /// Kept apart from Keyword so flow keywords can take their own colour.
    /// </summary>
    ControlKeyword,
    TypeKeyword,
    Literal,
    String,
    Number,
    Comment,
    Preprocessor,
    TypeName,
    /// <summary>
    /// An XML attribute name (<c>Width</c> in <c>Width="100"</c>).
    /// Deliberately a colour class of its own, distinct from
    /// <see cref="TagName"/>: XAML attributes are a high-frequency lookup
    /// category in WPF, and a user reported that Width/Height/Margin looked
    /// like ordinary prose.
    /// </summary>
    Attribute,
    /// <summary>
    /// An XML element name, including the angle brackets —
    /// <c>&lt;Grid.RowDefinitions&gt;</c> — so scanning for a tag piece
    /// takes one colour, not two. Covers the closing form too,
    /// <c>&lt;/StackPanel&gt;</c>.
    /// </summary>
    TagName,
    /// <summary>
    /// Kinds a language's completion provider sets apart from plain code: a built-in function
    /// (Go's <c>len</c>), a character literal, an operator, and Kotlin's function names.
    /// </summary>
    Builtin,
    Character,
    Operator,
    FunctionDeclaration,
    TopLevelFunction,
    CompanionExtensionFunction,
    TestFunction,
}
