/*
 * Holds a plain, mutable session summary whose properties raise no change notifications and
 * perform no validation.
 */
namespace QuaraLia.Models
{
    /// <summary>
    /// Current session state summary.
    /// </summary>
    public class SessionState
    {
        public string? SessionId { get; set; }
        public string? Model { get; set; }
        public double CostUsd { get; set; }
        public bool IsProcessing { get; set; }
        public string? WorkingDirectory { get; set; }
    }
}
