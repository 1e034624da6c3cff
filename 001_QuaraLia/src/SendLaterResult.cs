namespace QuaraLia;

/// <summary>
/// What <see cref="SendLaterWindow"/> returns to the message-deferral flow
/// — one field populated per <see cref="Kind"/>. Pure data (no validation
/// here); see <see cref="SendLaterScheduling"/> for how each kind resolves
/// into a schedule trigger, which is split out so it's unit-testable
/// without instantiating the window itself.
/// </summary>
internal sealed record SendLaterResult(
    SendLaterKind Kind,
    int? RelativeSeconds,
    DateTime? AbsoluteUtc);
