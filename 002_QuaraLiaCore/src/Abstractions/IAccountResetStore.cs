namespace QuaraLia.Core.Abstractions;

public interface IAccountResetStore
{
    /// <summary>
    /// window is a LimitState, so Ok can be passed as well as the two limited states; the
    /// result is nullable.
    /// </summary>
    DateTime? GetResetUtc(string email, LimitState window);
}
