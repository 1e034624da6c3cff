namespace QuaraLia.Core.Models;

/// <summary>
/// A third-party API key the user registers in settings for an app under
/// development (e.g. an OpenAI service running on this machine). Keys are
/// stored DPAPI-encrypted and a rotation reminder is raised when the
/// expiry date falls inside the warning window.
/// </summary>
public class ApiKeyEntry
{
    /// <summary>Stable identifier (GUID) so the warning tracking survives a rename.</summary>
    public string ServiceId { get; set; } = "";

    /// <summary>Display name selected from the dropdown (e.g. "OpenAI Higher").</summary>
    public string ServiceName { get; set; } = "";

    /// <summary>DPAPI-encrypted, Base64-encoded API key. Never stored in plain text.</summary>
    public string? KeyProtected { get; set; }

    /// <summary>
    /// Expiry date — nullable for keys without a rotation deadline (no reminder fires).
    /// </summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>
    /// Days-before-expiry threshold that raises the "expires soon" banner.
    /// Per-entry rather than a single global value because different keys
    /// carry very different blast radius on a mid-request expiry — a key
    /// gating a paid production pipeline wants e.g. 30-60 days of heads-up,
    /// while a 30-day throwaway key is fine at the default 14.
    /// </summary>
    public int WarningDays { get; set; } = 14;

    /// <summary>Deep clone so Cancel can discard unsaved changes on a held list.</summary>
    public ApiKeyEntry Clone() => new()
    {
        ServiceId = ServiceId,
        ServiceName = ServiceName,
        KeyProtected = KeyProtected,
        ExpiresAt = ExpiresAt,
        WarningDays = WarningDays,
    };

    /// <summary>
    /// Days remaining until expiry, UTC-agnostic since the UI compares dates.
    /// Negative numbers mean already expired.
    /// </summary>
    public (int DaysRemaining, bool IsExpired, bool InWarningWindow) GetExpiryStatus()
    {
        // A key with no expiry returns DaysRemaining 0 with both flags false. Callers must test
        // ExpiresAt or the flags; 0 here does not mean "expires today".
        if (ExpiresAt == null) return (0, false, false);
        var today = DateTime.Today;
        // Both sides are whole dates, so time of day never changes the count: an expiry at 00:01
        // or 23:59 tomorrow both give 1.
        var days = (ExpiresAt.Value.Date - today).Days;
        var isExpired = days < 0;
        // With WarningDays 14, 14 days left is in the window and 15 is not. Expiring today (0
        // days) is in the window but not expired. A WarningDays of 0 or less never warns.
        var inWarning = !isExpired && WarningDays > 0 && days <= WarningDays;
        return (days, isExpired, inWarning);
    }
}
