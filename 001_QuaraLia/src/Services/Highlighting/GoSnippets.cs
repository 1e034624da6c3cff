namespace QuaraLia.Services.Highlighting;

/// <summary>The Go code snippets offered in completion beside the keywords.</summary>
public static class GoSnippets
{
    public static readonly IReadOnlyList<CompletionItem> All =
    [
        CompletionItem.Snippet("for", "for i := 0; i < n; i++ {\n\t\n}"),
        CompletionItem.Snippet("forr", "for _, v := range items {\n\t\n}"),
        CompletionItem.Snippet("if", "if condition {\n\t\n}"),
        CompletionItem.Snippet("iferr", "if err != nil {\n\treturn err\n}"),
        CompletionItem.Snippet("func", "func name() {\n\t\n}"),
        CompletionItem.Snippet("main", "func main() {\n\t\n}"),
    ];
}
