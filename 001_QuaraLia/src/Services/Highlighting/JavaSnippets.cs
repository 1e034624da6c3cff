namespace QuaraLia.Services.Highlighting;

/// <summary>The Java code snippets offered in completion beside the keywords.</summary>
public static class JavaSnippets
{
    public static readonly IReadOnlyList<CompletionItem> All =
    [
        CompletionItem.Snippet("for", "for (int i = 0; i < length; i++) {\n    \n}"),
        CompletionItem.Snippet("foreach", "for (var item : items) {\n    \n}"),
        CompletionItem.Snippet("if", "if (condition) {\n    \n}"),
        CompletionItem.Snippet("class", "public class Name {\n    \n}"),
        CompletionItem.Snippet("main", "public static void main(String[] args) {\n    \n}"),
        CompletionItem.Snippet("sout", "System.out.println();"),
    ];
}
