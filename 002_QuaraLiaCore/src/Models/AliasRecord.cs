namespace QuaraLia.Core.Models;

/// <summary>
/// One manual alias that the operator typed — to name a chat, label a tab, or keep a log entry.
/// <see cref="Id"/> identifies the object the alias belongs to, so its aliases can be fetched
/// back out later.
/// </summary>
public record AliasRecord
{
    // Defaults so a missing field gets a fallback value rather than a null.
    /// <summary>The verbatim alias the user typed.</summary>
    public string Alias { get; init; } = "";

    /// <summary>What kind of alias this is.</summary>
    public AliasKind Kind { get; init; }

    /// <summary>The target this alias is about.</summary>
    public string Id { get; init; } = "";

    /// <summary>UTC time this alias was recorded.</summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
