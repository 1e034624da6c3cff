namespace QuaraLia.Core.Services;

/// <summary>
/// A chat's turn that a usage limit interrupted, kept per account profile and limit window until
/// it is resumed. The store stamps <see cref="ChatId"/> from the file it is saved under.
/// </summary>
public sealed record LimitInterruptLatch
{
    public string ChatId { get; init; } = "";
    /// <summary>The account profile whose limit was hit.</summary>
    public string? Profile { get; init; }
    /// <summary>The limit window that was exhausted (session or weekly).</summary>
    public string? Window { get; init; }
}
