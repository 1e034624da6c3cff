namespace QuaraLia;

/// <summary>When a deferred message goes out: at a time, after a delay, or when the limits recover.</summary>
public enum SendLaterKind
{
    At,
    In,
    WhenLimitsRecover
}
