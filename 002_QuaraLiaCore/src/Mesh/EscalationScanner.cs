using System;
using System.Collections.Generic;
using System.Text;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Stateful line-buffer scanner for <c>:::escalate…:::</c> blocks in host stdout.
/// Feed raw chunks; the scanner reassembles across chunk boundaries and returns
/// complete block bodies when the closing <c>:::</c> arrives.
/// </summary>
public sealed class EscalationScanner
{
    public const int MaxLineBuffer = 1 * 1024 * 1024;  // 1 MB per-line OOM guard
    public const int MaxEscalationBuffer = 10 * 1024;  // 10 KB escalation-block guard

    private readonly StringBuilder _lineBuffer = new();
    private readonly StringBuilder _escalationBuffer = new();
    private bool _inEscalation;

    /// <summary>
    /// Feed a raw chunk. Returns any complete <c>:::escalate…:::</c> block bodies found.
    /// Partial lines and blocks are buffered for the next call.
    /// </summary>
    public List<string> Push(string chunk)
    {
        var found = new List<string>();

        _lineBuffer.Append(chunk);
        // Going over 1 MB drops everything, including a half-collected block, and reports nothing
        // for this chunk.
        if (_lineBuffer.Length > MaxLineBuffer)
        {
            Reset();
            return found;
        }

        // Earlier calls always consume every newline, so a chunk without one cannot complete a
        // line.
        if (chunk.IndexOf('\n') < 0)
            return found;

        var full = _lineBuffer.ToString();
        var lastNewline = full.LastIndexOf('\n');
        if (lastNewline < 0)
            return found;

        // Everything after the last newline is carried over as a partial line. For example, buffer
        // "a\nb" yields complete "a\n" and keeps "b".
        var complete = full[..(lastNewline + 1)];
        _lineBuffer.Clear();
        if (lastNewline + 1 < full.Length)
            _lineBuffer.Append(full.AsSpan(lastNewline + 1));

        var lines = complete.Split('\n');
        // The last split element is always empty because the complete text ends in '\n'. Trim also
        // strips the '\r' of CRLF output.
        for (int i = 0; i < lines.Length - 1; i++)
            ProcessLine(lines[i].Trim(), found);

        return found;
    }

    /// <summary>
    /// Call at end-of-stream to flush a partial last line without a trailing newline.
    /// Returns any escalation block body found at that end-of-stream point.
    /// </summary>
    public string? Flush()
    {
        if (_lineBuffer.Length == 0)
        {
            DiscardIncomplete();
            return null;
        }

        var trimmed = _lineBuffer.ToString().TrimEnd('\r', '\n').Trim();
        _lineBuffer.Clear();

        // Only a closing marker on the unterminated last line yields a body; any other leftover
        // abandons an open block.
        if (_inEscalation && trimmed == ":::")
        {
            _inEscalation = false;
            var body = _escalationBuffer.ToString().Trim();
            _escalationBuffer.Clear();
            return body.Length > 0 ? body : null;
        }

        DiscardIncomplete();
        return null;
    }

    /// <summary>Reset all state.</summary>
    public void Reset()
    {
        _lineBuffer.Clear();
        _escalationBuffer.Clear();
        _inEscalation = false;
    }

    // ── Private ───────────────────────────────────────────────────────────────

    private void ProcessLine(string trimmed, List<string> found)
    {
        if (_inEscalation)
        {
            if (trimmed == ":::")
            {
                _inEscalation = false;
                var body = _escalationBuffer.ToString().Trim();
                _escalationBuffer.Clear();
                if (body.Length > 0) found.Add(body);
            }
            else
            {
                _escalationBuffer.AppendLine(trimmed);
                // An oversized block is dropped without output. Its later lines and its closing
                // ":::" are then treated as ordinary lines.
                if (_escalationBuffer.Length > MaxEscalationBuffer)
                {
                    _inEscalation = false;
                    _escalationBuffer.Clear();
                }
            }
        }
        else if (trimmed == ":::escalate" || trimmed.StartsWith(":::escalate ", StringComparison.Ordinal))
        {
            _inEscalation = true;
            _escalationBuffer.Clear();
            // 11 is the length of ":::escalate". Text after the marker becomes the first body
            // line: ":::escalate need root" gives "need root".
            var rest = trimmed.Length > 11 ? trimmed[11..].Trim() : "";
            if (rest.Length > 0) _escalationBuffer.AppendLine(rest);
        }
    }

    private void DiscardIncomplete()
    {
        _inEscalation = false;
        _escalationBuffer.Clear();
    }
}
