namespace QuaraLia.Services.Highlighting;

/// <summary>The C# code snippets offered in completion beside the keywords.</summary>
public static class CSharpSnippets
{
    public static readonly IReadOnlyList<CompletionItem> All =
    [
        CompletionItem.Snippet("for", "for (int i = 0; i < length; i++)\n{\n    \n}"),
        CompletionItem.Snippet("foreach", "foreach (var item in items)\n{\n    \n}"),
        CompletionItem.Snippet("if", "if (condition)\n{\n    \n}"),
        CompletionItem.Snippet("class", "public class Name\n{\n    \n}"),
        CompletionItem.Snippet("prop", "public int Name { get; set; }"),
        CompletionItem.Snippet("try", "try\n{\n    \n}\ncatch (Exception ex)\n{\n    \n}"),
    ];
}
