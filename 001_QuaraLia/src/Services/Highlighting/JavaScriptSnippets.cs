namespace QuaraLia.Services.Highlighting;

/// <summary>The JavaScript code snippets offered in completion beside the keywords.</summary>
public static class JavaScriptSnippets
{
    public static readonly IReadOnlyList<CompletionItem> All =
    [
        CompletionItem.Snippet("for", "for (let i = 0; i < length; i++) {\n    \n}"),
        CompletionItem.Snippet("forof", "for (const item of items) {\n    \n}"),
        CompletionItem.Snippet("if", "if (condition) {\n    \n}"),
        CompletionItem.Snippet("function", "function name() {\n    \n}"),
        CompletionItem.Snippet("log", "console.log();"),
        CompletionItem.Snippet("try", "try {\n    \n} catch (error) {\n    \n}"),
    ];
}
