namespace QuaraLia.Services.Highlighting;

/// <summary>Java lexer: $ is an identifier character, @Annotations are directives.</summary>
public sealed class JavaTokenizer() : CodeTokenizer(Keywords, ControlKeywords, TypeKeywords, LiteralKeywords)
{
    public static readonly HashSet<string> Keywords =
    [
        "abstract", "assert", "class", "const", "enum", "extends", "final", "implements", "import",
        "instanceof", "interface", "native", "new", "package", "permits", "private", "protected",
        "public", "record", "sealed", "static", "strictfp", "super", "synchronized", "this",
        "throws", "transient", "volatile"
    ];

    public static readonly HashSet<string> ControlKeywords =
    [
        "if", "else", "switch", "case", "default", "for", "while", "do", "break", "continue",
        "return", "try", "catch", "finally", "throw", "yield"
    ];

    public static readonly HashSet<string> TypeKeywords =
    [
        "boolean", "byte", "char", "double", "float", "int", "long", "short", "void", "var"
    ];

    public static readonly HashSet<string> LiteralKeywords =
    [
        "true", "false", "null"
    ];

    protected override bool IsIdentifierChar(char c) => base.IsIdentifierChar(c) || c == '$';
}
