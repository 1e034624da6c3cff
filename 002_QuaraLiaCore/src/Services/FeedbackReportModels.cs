namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Feedback form input: title, description, benefit and product area.
    /// </summary>
    public sealed record FeedbackReportInput(
        string Title,
        string Description,
        string Benefit,
        string Area);

    /// <summary>
    /// Feedback form input after sanitization.
    /// </summary>
    public sealed record SanitizedFeedbackReport(
        string Title,
        string Description,
        string Benefit,
        string Area);
}
