using System.Text;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Streaming detector for the persona <c>:::escalate</c> envelope. Pure /
/// dependency-free so it can be unit-tested without the chat service.
///
/// Wire format:
/// <code>
/// :::escalate <optional inline key: value body>
/// key: value
/// key: value
/// :::
/// </code>
/// Closing delimiter on its own trimmed line.
/// </summary>
public sealed class EscalationScanner
{
    /// <summary>Hard cap on a single line that never terminates — defends
    /// against a runaway "envelope" the agent never closes.</summary>
    public const int MaxLineBuffer = 1_048_576;

    /// <summary>Body cap inside an open envelope; guards against the agent
    /// stuck in a loop.</summary>
    public const int MaxEscalationBuffer = 10_240;

    private readonly StringBuilder _lineBuffer = new();
    private readonly StringBuilder _escalationBuffer = new();
    private bool _inEscalation;

    /// <summary>
    /// Push a streaming chunk; return any completed escalation bodies.
    /// Returns an empty list when no envelope completed in this chunk.
    /// </summary>
    public List<string> Push(string chunk)
    {
        var found = new List<string>();
        _lineBuffer.Append(chunk);

        // Past the cap, all state is dropped, including any open envelope, so a line with no
        // newline can't grow without bound.
        if (_lineBuffer.Length > MaxLineBuffer)
        {
            Reset();
            return found;
        }

        var fullText = _lineBuffer.ToString();
        var lastNewline = fullText.LastIndexOf('\n');
        if (lastNewline < 0) return found;

        // Only text up to the last '\n' is processed; the tail stays buffered until a later chunk
        // completes it. For "a\nb" with no earlier tail, "a" is processed and "b" is held.
        var completeLines = fullText.Substring(0, lastNewline + 1);
        _lineBuffer.Clear();
        if (lastNewline + 1 < fullText.Length)
            _lineBuffer.Append(fullText.AsSpan(lastNewline + 1));

        var lines = completeLines.Split('\n');
        // Split leaves an empty last element after the trailing '\n', so it is skipped. Trim also
        // strips '\r', so CRLF lines compare equal.
        for (int i = 0; i < lines.Length - 1; i++)
            ProcessLine(lines[i].Trim(), found);

        return found;
    }

    /// <summary>
    /// End of stream. If the last partial line was the close delimiter,
    /// complete the open envelope and return its body. Otherwise discard.
    /// </summary>
    public string? Flush()
    {
        if (_lineBuffer.Length == 0)
        {
            DiscardIncomplete();
            return null;
        }

        var lastLine = _lineBuffer.ToString().TrimEnd('\r', '\n').Trim();
        _lineBuffer.Clear();

        // A close delimiter that arrives without a trailing newline is only recognised here; any
        // other unterminated tail discards the open envelope.
        if (_inEscalation && lastLine == ":::")
        {
            _inEscalation = false;
            var completed = _escalationBuffer.ToString().Trim();
            _escalationBuffer.Clear();
            return string.IsNullOrEmpty(completed) ? null : completed;
        }

        DiscardIncomplete();
        return null;
    }

    public void Reset()
    {
        _lineBuffer.Clear();
        _escalationBuffer.Clear();
        _inEscalation = false;
    }

    private void ProcessLine(string trimmed, List<string> found)
    {
        if (_inEscalation)
        {
            if (trimmed == ":::")
            {
                _inEscalation = false;
                var completed = _escalationBuffer.ToString().Trim();
                _escalationBuffer.Clear();
                if (completed.Length > 0) found.Add(completed);
            }
            else
            {
                _escalationBuffer.AppendLine(trimmed);
                // Crossing the body cap abandons the envelope silently, and the lines that follow
                // are treated as ordinary text until a new ":::escalate".
                if (_escalationBuffer.Length > MaxEscalationBuffer)
                {
                    _inEscalation = false;
                    _escalationBuffer.Clear();
                }
            }
            return;
        }

        // The opener must be ":::escalate" exactly or be followed by a space, so ":::escalated"
        // does not open an envelope. A second opener while one is open is appended as body text,
        // since the open-envelope branch returns first.
        if (trimmed == ":::escalate" ||
            trimmed.StartsWith(":::escalate ", StringComparison.Ordinal))
        {
            _inEscalation = true;
            _escalationBuffer.Clear();
            // Text after the opener on the same line becomes the first body line. For ":::escalate
            // reason: x" the body starts with "reason: x".
            var inline = trimmed.Length > ":::escalate".Length
                ? trimmed.Substring(":::escalate".Length).Trim()
                : "";
            if (inline.Length > 0) _escalationBuffer.AppendLine(inline);
        }
    }

    private void DiscardIncomplete()
    {
        _inEscalation = false;
        _escalationBuffer.Clear();
    }
}
