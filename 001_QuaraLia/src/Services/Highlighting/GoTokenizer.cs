namespace QuaraLia.Services.Highlighting;

/// <summary>Go lexer: `raw` strings, built-in functions set apart.</summary>
public sealed class GoTokenizer() : CodeTokenizer(Keywords, ControlKeywords, TypeKeywords, LiteralKeywords)
{
    public static readonly HashSet<string> Keywords =
    [
        "package", "import", "func", "var", "const", "type", "struct", "interface", "map", "chan",
        "go", "defer", "range"
    ];

    public static readonly HashSet<string> ControlKeywords =
    [
        "if", "else", "for", "switch", "case", "default", "break", "continue", "return", "goto",
        "fallthrough", "select"
    ];

    public static readonly HashSet<string> TypeKeywords =
    [
        "bool", "byte", "rune", "int", "int8", "int16", "int32", "int64", "uint", "uint8", "uint16",
        "uint32", "uint64", "uintptr", "float32", "float64", "complex64", "complex128", "string",
        "error", "any"
    ];

    public static readonly HashSet<string> LiteralKeywords =
    [
        "true", "false", "nil", "iota"
    ];

    public static readonly HashSet<string> BuiltinFunctions =
    [
        "append", "cap", "clear", "close", "complex", "copy", "delete", "imag", "len", "make",
        "max", "min", "new", "panic", "print", "println", "real", "recover"
    ];

    protected override string StringQuotes => "\"`";

    protected override string RawQuotes => "`";

    protected override SyntaxTokenType ClassifyWord(string text, int start, ref int end) =>
        BuiltinFunctions.Contains(text[start..end]) ? SyntaxTokenType.Builtin : base.ClassifyWord(text, start, ref end);
}
