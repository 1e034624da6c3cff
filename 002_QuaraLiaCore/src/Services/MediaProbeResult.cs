namespace QuaraLia.Core.Services;

/// <summary>
/// Whether a media item resolves; on a failure, Transient says whether a retry may help.
/// </summary>
public sealed record MediaProbeResult(
    bool Ok,
    bool Transient,
    string? Reason);
