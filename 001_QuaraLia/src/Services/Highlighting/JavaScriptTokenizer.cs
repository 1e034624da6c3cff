namespace QuaraLia.Services.Highlighting;

/// <summary>JavaScript (and TypeScript) lexer: ' " and ` strings, $ in identifiers.</summary>
public sealed class JavaScriptTokenizer() : CodeTokenizer(Keywords, ControlKeywords, TypeKeywords, LiteralKeywords)
{
    public static readonly HashSet<string> Keywords =
    [
        "async", "class", "const", "declare", "delete", "enum", "export", "extends", "from",
        "function", "get", "implements", "import", "in", "instanceof", "interface", "let", "new",
        "of", "private", "protected", "public", "readonly", "set", "static", "super", "this",
        "type", "typeof", "var", "void"
    ];

    public static readonly HashSet<string> ControlKeywords =
    [
        "if", "else", "switch", "case", "default", "for", "while", "do", "break", "continue",
        "return", "try", "catch", "finally", "throw", "await", "yield"
    ];

    public static readonly HashSet<string> TypeKeywords =
    [
        "any", "bigint", "boolean", "never", "number", "object", "string", "symbol", "unknown"
    ];

    public static readonly HashSet<string> LiteralKeywords =
    [
        "true", "false", "null", "undefined", "NaN", "Infinity"
    ];

    protected override string StringQuotes => "\"'`";

    protected override bool IsIdentifierChar(char c) => base.IsIdentifierChar(c) || c == '$';
}
