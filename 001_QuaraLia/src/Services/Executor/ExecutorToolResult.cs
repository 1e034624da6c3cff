/*
 * Immutable outcome of one tool call: the text returned to the caller, whether it succeeded, was
 * refused or failed, and whether a refusal counts as a security event.
 */
using System.Text.Json.Serialization;

namespace QuaraLia.Services.Executor
{
    public sealed record ExecutorToolResult(
        string Content,
        ResultKind Kind,
        bool IsSecurityEvent = false)
    {
        public static ExecutorToolResult Ok(string content) => new(content, ResultKind.Success);
        /// <summary>
        /// Only Denied can set IsSecurityEvent; Ok and Error always leave it false.
        /// </summary>
        public static ExecutorToolResult Denied(string reason, bool isSecurityEvent = false) => new(reason, ResultKind.Denied, isSecurityEvent);
        public static ExecutorToolResult Error(string message) => new(message, ResultKind.Error);
    }
}
