namespace QuaraLia.Core.Models;

/// <summary>
/// Outcome of a request to extend a feature's review cap.
/// </summary>
public readonly record struct ExtendReviewResult(bool Ok, string? Reason)
{
    /// <summary>
    /// Success always carries a null Reason; only Failure supplies one.
    /// </summary>
    public static ExtendReviewResult Success() => new(true, null);

    public static ExtendReviewResult Failure(string reason) => new(false, reason);
}
