/*
 * Five small view-model enums: diff line kinds, CTA states, preview modes, and token-stats scope
 * and time-range filters.
 */
namespace QuaraLia.ViewModels;
public enum EditDiffLineType { Added, Removed, Info }
internal enum CtaState { Ready, Processing, WaitingForUser, AnswerQuestion, ConfirmOperation, Reviewing, Orphaned }
public enum PreviewMode { None, Text, Image, Unavailable }
public enum TokenStatsScope { ThisChat, ThisProject, All }
public enum TokenStatsTimeRange { Today, Last7Days, Last30Days, All }
