namespace QuaraLia.Core.Services;

/// <summary>Outcome of a JSON validation: valid, or where and why parsing failed.</summary>
public sealed class JsonValidationResult
{
    public bool Valid { get; init; }
    /// <summary>1-based line of the error.</summary>
    public int? Line { get; init; }
    /// <summary>1-based column of the error.</summary>
    public int? Column { get; init; }
    public long? BytePosition { get; init; }
    public string? Path { get; init; }
    public string? Message { get; init; }
}
