namespace QuaraLia.Services.Highlighting;

/// <summary>Swift lexer: #if directives at the start of a line, @attributes, """multi-line""" strings.</summary>
public sealed class SwiftTokenizer() : CodeTokenizer(Keywords, ControlKeywords, TypeKeywords, LiteralKeywords)
{
    public static readonly HashSet<string> Keywords =
    [
        "actor", "any", "as", "associatedtype", "async", "await", "class", "convenience", "deinit",
        "enum", "extension", "fileprivate", "final", "func", "import", "init", "inout", "internal",
        "is", "lazy", "let", "mutating", "nonmutating", "open", "operator", "override", "private",
        "protocol", "public", "required", "rethrows", "self", "Self", "some", "static", "struct",
        "subscript", "super", "throws", "typealias", "unowned", "var", "weak"
    ];

    public static readonly HashSet<string> ControlKeywords =
    [
        "if", "else", "guard", "switch", "case", "default", "for", "in", "while", "repeat", "break",
        "continue", "fallthrough", "return", "throw", "do", "try", "catch", "defer", "where"
    ];

    public static readonly HashSet<string> TypeKeywords =
    [
        "Int", "Int8", "Int16", "Int32", "Int64", "UInt", "UInt8", "UInt16", "UInt32", "UInt64",
        "Double", "Float", "Bool", "String", "Character", "Void", "Any", "AnyObject", "Array",
        "Dictionary", "Set", "Optional"
    ];

    public static readonly HashSet<string> LiteralKeywords =
    [
        "true", "false", "nil"
    ];

    protected override bool HashDirectives => true;
}
