namespace QuaraLia.Core.Services;

/// <summary>
/// A feedback report an agent files for the user (bug or idea), sanitized before it leaves the
/// machine. App version, OS and e-mail are stamped by the service when left null.
/// </summary>
public sealed record FeedbackReport(
    string? Kind,
    string Title,
    string? Description,
    string? Benefit,
    string? Area,
    string? ClientReportId)
{
    public string? AppVersion { get; init; }
    public string? Os { get; init; }
    public string? Email { get; init; }
}
