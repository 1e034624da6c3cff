namespace QuaraLia.Services.Highlighting;

/// <summary>A run of text a tokenizer classified: where it starts, how long it is, and its type.</summary>
public readonly record struct SyntaxToken(int Start, int Length, SyntaxTokenType Type);
