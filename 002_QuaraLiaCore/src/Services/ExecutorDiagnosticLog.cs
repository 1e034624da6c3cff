using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Diagnostic logger for the executor pipeline. Writes one JSON line per event
/// to `{StateRoot}/QuaraLia/diag/executor-{date}.log`.
///
/// Argument JSON is truncated to 2 KiB and result snippets to 512 characters.
/// </summary>
public static class ExecutorDiagnosticLog
{
    private static readonly object _lock = new();
    /// <summary>
    /// This is null at process start, so the first append of each process runs a cleanup. It is
    /// read and written only under the lock.
    /// </summary>
    private static string? _lastCleanupDate;

    /// <summary>
    /// Append one diagnostic entry (general event). Thread-safe; a failure while writing the file is swallowed.
    /// </summary>
    public static void Write(string tool, string argsJson, TrustProfile profile, string resultKind, string resultSnippet)
    {
        // The "O" format gives a round-trip ISO 8601 UTC timestamp, so lines sort and parse
        // consistently.
        var entry = JsonSerializer.Serialize(new
        {
            ts = DateTime.UtcNow.ToString("O"),
            tool,
            args = Truncate(argsJson, 2048),
            profile = profile.ToString(),
            resultKind,
            resultSnippet = Truncate(resultSnippet, 512)
        });
        Append(entry);
    }

    /// <summary>
    /// Append a security-containment audit entry: a blocked path, a refused capability, or an unrecognised tool.
    /// The <paramref name="tool"/>/<paramref name="args"/> identify the attempt; <paramref name="detail"/> is the
    /// specific reason. Written with resultKind="security".
    /// </summary>
    public static void LogSecurity(string tool, string args, TrustProfile profile, string detail)
    {
        var entry = JsonSerializer.Serialize(new
        {
            ts = DateTime.UtcNow.ToString("O"),
            tool,
            args = Truncate(args, 2048),
            profile = profile.ToString(),
            resultKind = "security",
            resultSnippet = Truncate("[security] " + detail, 512)
        });
        Append(entry);
    }

    /// <summary>
    /// Profile-less overload: records a security event with no profile field.
    /// </summary>
    public static void LogSecurity(string tool, string args, string detail)
    {
        var entry = JsonSerializer.Serialize(new
        {
            ts = DateTime.UtcNow.ToString("O"),
            tool,
            args = Truncate(args, 2048),
            resultKind = "security",
            resultSnippet = Truncate("[security] " + detail, 512)
        });
        Append(entry);
    }

    /// <summary>
    /// Append a minimal denial entry: ts, tool, and the denial detail only — no profile, no tool arguments,
    /// no result.
    /// </summary>
    public static void LogDenial(string tool, string detail)
    {
        var entry = JsonSerializer.Serialize(new
        {
            ts = DateTime.UtcNow.ToString("O"),
            tool,
            resultKind = "denied",
            resultSnippet = Truncate(detail, 512)
        });
        Append(entry);
    }

    /// <summary>
    /// Thread-safe append of one JSON <paramref name="entry"/> line to today's per-day log file. Never throws.
    /// The cleanup of old files runs only once per day (when the date rolls over).
    /// </summary>
    private static void Append(string entry)
    {
        try
        {
            var stateRoot = AppPaths.StateRoot;
            var diagDir   = Path.Combine(stateRoot, "QuaraLia", "diag");
            // The date comes from UTC, so files roll over at UTC midnight rather than local
            // midnight.
            var today     = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var filePath  = Path.Combine(diagDir, $"executor-{today}.log");

            // A static lock object serializes appends and cleanup within this process only.
            lock (_lock)
            {
                Directory.CreateDirectory(diagDir);
                File.AppendAllText(filePath, entry + Environment.NewLine);

                // Cleanup: remove per-day log files older than 7 days — once per day, not per append.
                if (_lastCleanupDate != today)
                {
                    // The date is recorded before cleanup runs, so a failing cleanup is not
                    // retried on every later append that day.
                    _lastCleanupDate = today;
                    CleanupOldLogs(diagDir, today);
                }
            }
        }
        catch
        {
            // Never let diagnostics failure propagate into the execution path.
        }
    }

    private static string Truncate(string s, int max)
    {
        // Worked example: with max 512, if s[511] is a high surrogate, 511 chars are kept so the
        // pair is not split. The result can therefore be one shorter than max.
        if (s.Length <= max) return s;
        // Step back over a dangling UTF-16 high surrogate at the cut point.
        if (char.IsHighSurrogate(s[max - 1])) max--;
        return s[..max];
    }

    private static void CleanupOldLogs(string dir, string today)
    {
        try
        {
            // Age is taken from the last write time, so today's file, which was just appended to,
            // is never deleted.
            var cutoff = DateTime.UtcNow.AddDays(-7);
            foreach (var file in Directory.GetFiles(dir, "executor-*.log"))
            {
                var fi = new FileInfo(file);
                // LastWriteTimeUtc < cut-off → older than 7 days (measured from last write, not filename).
                if (fi.LastWriteTimeUtc < cutoff)
                    fi.Delete();
            }
        }
        catch
        {
            // Cleanup failure is non-fatal.
        }
    }
}
