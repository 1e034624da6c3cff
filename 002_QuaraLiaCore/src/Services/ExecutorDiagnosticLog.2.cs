/*
 * Appends one JSON object per line to a UTC-dated executor log file under the application data
 * folder, recording tool calls, security events and denials. Each public method builds an
 * anonymous object with an ISO 8601 timestamp, shortens long fields with Truncate and passes the
 * line to Append. Append serializes file writes through one static lock, and the first write of
 * each UTC day also deletes older log files. Errors while writing are swallowed, so logging cannot
 * make the caller fail.
 */
using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// JSONL diagnostics for Executor tool calls — tool name, args, trust profile,
/// result classification. Path: %APPDATA%\IBraveLor\diag\executor-yyyy-MM-dd.log
/// </summary>
public static class ExecutorDiagnosticLog
{
    private static readonly object _lock = new();
    /// <summary>
    /// The UTC day of the last cleanup; it is null until the first write, so the first Append in
    /// each process run always cleans up.
    /// </summary>
    private static string? _lastCleanupDate;

    public static void Write(string tool, string argsJson, TrustProfile profile, string resultKind, string resultSnippet)
    {
        var entry = JsonSerializer.Serialize(new
        {
            ts = DateTime.UtcNow.ToString("O"),
            tool,
            args = Truncate(argsJson, 2048),
            profile = profile.ToString(),
            kind = resultKind,
            result = Truncate(resultSnippet, 512)
        });

        Append(entry);
    }

    public static void LogSecurity(string tool, string args, TrustProfile profile, string detail)
    {
        var entry = JsonSerializer.Serialize(new
        {
            ts = DateTime.UtcNow.ToString("O"),
            tool,
            args = Truncate(args, 2048),
            profile = profile.ToString(),
            kind = "security",
            result = Truncate($"[security] {detail}", 512)
        });

        Append(entry);
    }

    /// <summary>
    /// This overload omits the profile field from the line entirely.
    /// </summary>
    public static void LogSecurity(string tool, string args, string detail)
    {
        var entry = JsonSerializer.Serialize(new
        {
            ts = DateTime.UtcNow.ToString("O"),
            tool,
            args = Truncate(args, 2048),
            kind = "security",
            result = Truncate($"[security] {detail}", 512)
        });

        Append(entry);
    }

    /// <summary>
    /// Denial lines carry no args and no profile.
    /// </summary>
    public static void LogDenial(string tool, string detail)
    {
        var entry = JsonSerializer.Serialize(new
        {
            ts = DateTime.UtcNow.ToString("O"),
            tool,
            kind = "denied",
            result = Truncate(detail, 512)
        });

        Append(entry);
    }

    private static void Append(string entry)
    {
        try
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var diagDir = Path.Combine(appData, "QuaraLia", "diag");
            // The file name uses the UTC date, so each day's file begins at UTC midnight, not at
            // local midnight.
            var todayStr = DateTime.UtcNow.ToString("yyyy-MM-dd");
            var path = Path.Combine(diagDir, $"executor-{todayStr}.log");

            lock (_lock)
            {
                Directory.CreateDirectory(diagDir);
                File.AppendAllText(path, entry + Environment.NewLine);

                // Cleanup runs at most once per UTC day per process, inside the lock, right after
                // the write.
                if (_lastCleanupDate != todayStr)
                {
                    _lastCleanupDate = todayStr;
                    CleanupOldLogs(diagDir, todayStr);
                }
            }
        }
        catch
        {
            // Never fail the executor call on diagnostic write
        }
    }

    private static string Truncate(string s, int max)
    {
        if (s.Length <= max) return s;
        // Don't split a surrogate pair — back up 1 char if the cut point is a high surrogate
        if (char.IsHighSurrogate(s[max - 1]))
            max--;
        // When the last kept character is a high surrogate, one fewer character is kept: with max
        // 512 and a high surrogate at index 511, the result has 511 characters.
        return s[..max];
    }

    private static void CleanupOldLogs(string dir, string today)
    {
        try
        {
            var sevenDaysAgo = DateTime.UtcNow.AddDays(-7);
            foreach (var file in Directory.GetFiles(dir, "executor-*.log"))
            {
                var info = new FileInfo(file);
                // Age is judged by last write time, not by the date in the name, and any
                // executor-*.log file in the folder untouched for more than seven days is deleted.
                if (info.LastWriteTimeUtc < sevenDaysAgo)
                    info.Delete();
            }
        }
        catch { }
    }
}
