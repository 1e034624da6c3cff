namespace QuaraLia.Services.Highlighting;

/// <summary>What a completion suggestion is.</summary>
public enum CompletionItemKind
{
    Keyword,
    TypeKeyword,
    Type,
    Identifier
}
