namespace QuaraLia.Core.Services;

// Chat send preamble result: the composed text and the ids of the feedback reports it contains.
public sealed record ComposeResult(string Preamble, IReadOnlyList<string> TeamFeedbackReportIds);
