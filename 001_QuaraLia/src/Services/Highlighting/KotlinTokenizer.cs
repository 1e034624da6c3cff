namespace QuaraLia.Services.Highlighting;

/// <summary>Kotlin lexer: """raw""" strings, @Annotations are directives.</summary>
public sealed class KotlinTokenizer() : CodeTokenizer(Keywords, ControlKeywords, TypeKeywords, LiteralKeywords)
{
    public static readonly HashSet<string> Keywords =
    [
        "abstract", "annotation", "as", "by", "class", "companion", "const", "constructor", "data",
        "enum", "external", "final", "fun", "get", "import", "in", "infix", "init", "inline",
        "inner", "interface", "internal", "is", "lateinit", "object", "open", "operator", "out",
        "override", "package", "private", "protected", "public", "reified", "sealed", "set",
        "super", "suspend", "tailrec", "this", "typealias", "val", "var", "vararg", "where"
    ];

    public static readonly HashSet<string> ControlKeywords =
    [
        "if", "else", "when", "for", "while", "do", "break", "continue", "return", "try", "catch",
        "finally", "throw"
    ];

    public static readonly HashSet<string> TypeKeywords =
    [
        "Any", "Boolean", "Byte", "Char", "Double", "Float", "Int", "Long", "Nothing", "Short",
        "String", "Unit"
    ];

    public static readonly HashSet<string> LiteralKeywords =
    [
        "true", "false", "null"
    ];
}
