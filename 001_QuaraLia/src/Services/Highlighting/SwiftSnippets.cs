namespace QuaraLia.Services.Highlighting;

/// <summary>The Swift code snippets offered in completion beside the keywords.</summary>
public static class SwiftSnippets
{
    public static readonly IReadOnlyList<CompletionItem> All =
    [
        CompletionItem.Snippet("func", "func name() {\n    \n}"),
        CompletionItem.Snippet("for", "for item in items {\n    \n}"),
        CompletionItem.Snippet("if", "if condition {\n    \n}"),
        CompletionItem.Snippet("iflet", "if let value = optional {\n    \n}"),
        CompletionItem.Snippet("guard", "guard let value = optional else { return }"),
        CompletionItem.Snippet("switch", "switch value {\ncase :\n    break\ndefault:\n    break\n}"),
    ];
}
