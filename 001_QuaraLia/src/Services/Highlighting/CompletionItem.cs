namespace QuaraLia.Services.Highlighting;

/// <summary>One completion suggestion: the label shown, the text inserted, its kind and sort priority.</summary>
public class CompletionItem
{
    public string Label { get; init; } = "";
    public string InsertText { get; init; } = "";
    public CompletionItemKind Kind { get; init; }
    public string? Detail { get; init; }
    public int SortPriority { get; init; }

    /// <summary>A code snippet: its label is typed, its body inserted; it ranks with the keywords.</summary>
    public static CompletionItem Snippet(string label, string body) =>
        new() { Label = label, InsertText = body, Kind = CompletionItemKind.Keyword, Detail = "snippet", SortPriority = 2 };
}
