/*
 * Carries a tool's output text together with an outcome kind, and the three factory methods are
 * the usual way to build one.
 */
namespace QuaraLia.Services.Executor;

public sealed record ExecutorToolResult(string Content, ResultKind Kind)
{
    public static ExecutorToolResult Ok(string content) => new(content, ResultKind.Success);
    public static ExecutorToolResult Denied(string reason) => new(reason, ResultKind.Denied);
    public static ExecutorToolResult Error(string message) => new(message, ResultKind.Error);
}
