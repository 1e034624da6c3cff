namespace QuaraLia.Services.Highlighting;

/// <summary>C# lexer: # directives at the start of a line, @"verbatim" strings.</summary>
public sealed class CSharpTokenizer() : CodeTokenizer(Keywords, ControlKeywords, TypeKeywords, LiteralKeywords)
{
    public static readonly HashSet<string> Keywords =
    [
        "abstract", "as", "async", "base", "checked", "class", "const", "delegate", "enum", "event",
        "explicit", "extern", "fixed", "get", "implicit", "in", "init", "interface", "internal",
        "is", "lock", "namespace", "new", "operator", "out", "override", "params", "partial",
        "private", "protected", "public", "readonly", "record", "ref", "required", "sealed", "set",
        "sizeof", "stackalloc", "static", "struct", "this", "typeof", "unchecked", "unsafe",
        "using", "virtual", "volatile", "where", "with", "nameof"
    ];

    public static readonly HashSet<string> ControlKeywords =
    [
        "if", "else", "switch", "case", "default", "for", "foreach", "while", "do", "break",
        "continue", "return", "goto", "try", "catch", "finally", "throw", "yield", "await", "when"
    ];

    public static readonly HashSet<string> TypeKeywords =
    [
        "bool", "byte", "sbyte", "char", "decimal", "double", "float", "int", "uint", "long",
        "ulong", "short", "ushort", "nint", "nuint", "object", "string", "void", "var", "dynamic"
    ];

    public static readonly HashSet<string> LiteralKeywords =
    [
        "true", "false", "null"
    ];

    protected override bool HashDirectives => true;
}
