namespace QuaraLia.Services.Highlighting;

/// <summary>The Kotlin code snippets offered in completion beside the keywords.</summary>
public static class KotlinSnippets
{
    public static readonly IReadOnlyList<CompletionItem> All =
    [
        CompletionItem.Snippet("fun", "fun name() {\n    \n}"),
        CompletionItem.Snippet("main", "fun main() {\n    \n}"),
        CompletionItem.Snippet("for", "for (item in items) {\n    \n}"),
        CompletionItem.Snippet("if", "if (condition) {\n    \n}"),
        CompletionItem.Snippet("when", "when (value) {\n    else -> {}\n}"),
        CompletionItem.Snippet("data", "data class Name(val value: String)"),
    ];
}
