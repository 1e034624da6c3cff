namespace QuaraLia.Headless;

/// <summary>
/// One row of the browser-action journal: when a browser.* command completed, its method, its
/// outcome, and the raw JSON text of its params (null when the command carried none).
/// </summary>
internal sealed record BrowserActionRecord(
    DateTime TimestampUtc,
    string Method,
    bool Ok,
    string? ErrorCode,
    string? ParamsJson);
