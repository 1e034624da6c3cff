using System;
using System.Linq;

namespace QuaraLia.Models
{
    /// <summary>
    /// Reply/quote reference to an earlier message.
    /// </summary>
    public class QuotedMessage
    {
        public string Author { get; init; } = "";
        public string Text { get; init; } = "";
        public DateTime Timestamp { get; init; }

        /// <summary>
        /// Format this quote as an in-band prompt prefix. `maxChars`
        /// caps the quoted body; longer text is cut and marked with
        /// "[...truncated]". Null means no cap.
        /// </summary>
        public string FormatForPrompt(int? maxChars = 500)
        {
            // Converted to local time as 24-hour "HH:mm", e.g. 14:05.
            var timeStr = Timestamp.ToLocalTime().ToString("HH:mm");

            // Normalize CRLF and CR line endings to LF so the "> " prefix
            // lines up on every line.
            var body = Text.Replace("\r\n", "\n").Replace('\r', '\n');

            // Apply truncation after normalization so the cap is measured
            // against the normalized length.
            if (maxChars is int cap && body.Length > cap)
            {
                // Walk back from the cap if the cut lands after a high
                // surrogate, so no dangling lead code unit is left.
                var cutAt = cap;
                // A negative cap is clamped to 0, leaving only the truncation marker as the body.
                if (cutAt < 0) cutAt = 0;
                if (cutAt > 0 && char.IsHighSurrogate(body[cutAt - 1])) cutAt--;
                // The marker is added after the cut. With a cap of 500 and a 600-char body, 500
                // chars are kept plus the marker, so the result exceeds the cap.
                body = body.Substring(0, cutAt) + "\n[...truncated]";
            }

            // An empty line still gets "> ", so blank lines stay inside the quote.
            var quoted = string.Join("\n", body.Split('\n').Select(l => "> " + l));
            return $"> [{Author}, {timeStr}]:\n{quoted}\n\n";
        }

        /// <summary>
        /// Single-line preview: the first non-empty line, trimmed to
        /// 120 chars with an ellipsis.
        /// </summary>
        public string Preview
        {
            get
            {
                // Splits raw Text on '\n' only, so a CRLF line keeps its trailing '\r', and a line
                // with only whitespace counts as non-empty.
                var firstLine = Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
                return firstLine.Length <= 120 ? firstLine : firstLine.Substring(0, 120) + "...";
            }
        }
    }
}
