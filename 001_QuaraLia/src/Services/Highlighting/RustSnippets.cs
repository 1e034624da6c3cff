namespace QuaraLia.Services.Highlighting;

/// <summary>The Rust code snippets offered in completion beside the keywords.</summary>
public static class RustSnippets
{
    public static readonly IReadOnlyList<CompletionItem> All =
    [
        CompletionItem.Snippet("fn", "fn name() {\n    \n}"),
        CompletionItem.Snippet("main", "fn main() {\n    \n}"),
        CompletionItem.Snippet("for", "for item in items {\n    \n}"),
        CompletionItem.Snippet("match", "match value {\n    _ => {}\n}"),
        CompletionItem.Snippet("impl", "impl Name {\n    \n}"),
        CompletionItem.Snippet("iflet", "if let Some(value) = option {\n    \n}"),
    ];
}
