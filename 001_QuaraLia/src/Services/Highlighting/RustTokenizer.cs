namespace QuaraLia.Services.Highlighting;

/// <summary>Rust lexer: #[attributes] at the start of a line, lifetimes, name! macros.</summary>
public sealed class RustTokenizer() : CodeTokenizer(Keywords, ControlKeywords, TypeKeywords, LiteralKeywords)
{
    public static readonly HashSet<string> Keywords =
    [
        "as", "async", "await", "const", "crate", "dyn", "enum", "extern", "fn", "impl", "in",
        "let", "mod", "move", "mut", "pub", "ref", "self", "Self", "static", "struct", "super",
        "trait", "type", "unsafe", "use", "where"
    ];

    public static readonly HashSet<string> ControlKeywords =
    [
        "if", "else", "match", "for", "while", "loop", "break", "continue", "return"
    ];

    public static readonly HashSet<string> TypeKeywords =
    [
        "bool", "char", "str", "i8", "i16", "i32", "i64", "i128", "isize", "u8", "u16", "u32",
        "u64", "u128", "usize", "f32", "f64", "String", "Vec", "Option", "Result", "Box"
    ];

    public static readonly HashSet<string> LiteralKeywords =
    [
        "true", "false"
    ];

    public static readonly HashSet<string> MacroNames =
    [
        "println", "print", "eprintln", "eprint", "format", "vec", "panic", "assert", "assert_eq",
        "assert_ne", "debug_assert", "write", "writeln", "todo", "unimplemented", "unreachable",
        "matches", "dbg", "include_str", "env", "concat"
    ];

    protected override bool HashDirectives => true;

    /// <summary>A known macro name followed by '!' is one Keyword token, bang included.</summary>
    protected override SyntaxTokenType ClassifyWord(string text, int start, ref int end)
    {
        if (end < text.Length && text[end] == '!' && MacroNames.Contains(text[start..end]))
        {
            end++;
            return SyntaxTokenType.Keyword;
        }
        return base.ClassifyWord(text, start, ref end);
    }
}
