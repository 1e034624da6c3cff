/*
 * Writes timestamped lines to a log file named by the local date, and raw error lines to a
 * separate headless.err.log. Line, Log and Echo pass their text through Cap, which flattens
 * newlines and trims it to 4096 characters, and then through Write. Under a shared lock, Write
 * compares the current dated path with the last one it saw, and when the date changes it deletes
 * logs older than seven days. Err uses the same lock with its own 16,384-character limit and
 * flushes to disk on every write. File and console failures are swallowed.
 */
using QuaraLia.Core.Infrastructure;
namespace QuaraLia.Headless;
/// <summary>
/// Date-rotated file log for the headless host.
/// </summary>
internal static class HeadlessFileLog
{
    internal static readonly string LogDir = Path.Combine(AppPaths.LocalStateRoot, "QuaraLia", "logs");

    private static readonly object _writeLock = new();
    private const int MaxMessageLength = 4096;
    /// <summary>
    /// This is the last path Write used; when CurrentLogPath no longer matches it, the date has
    /// changed and one cleanup pass runs.
    /// </summary>
    private static string? _lastSeenLogPath;

    /// <summary>
    /// The currently-rotated log file path (rotates daily by local-date filename).
    /// </summary>
    internal static string CurrentLogPath => Path.Combine(LogDir, $"headless-{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>
    /// Runs once before first use and records today's path, so the first Write does not repeat the
    /// cleanup done here.
    /// </summary>
    static HeadlessFileLog()
    {
        try { Directory.CreateDirectory(LogDir); } catch { }
        CleanupOldLogs(LogDir);
        _lastSeenLogPath = CurrentLogPath;
    }

    internal static void CleanupOldLogs(string dir)
    {
        try
        {
            foreach (var f in Directory.GetFiles(dir, "headless-*.log"))
            {
                // Age is judged by last write time against local now minus seven days. The catch
                // on each file lets one file that cannot be deleted leave the rest to be checked.
                try { if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-7)) File.Delete(f); }
                catch { }
            }
        }
        catch { }
    }

    /// <summary>Plain unprefixed trace line.</summary>
    internal static void Line(string message) =>
        Write($"[{DateTime.Now:HH:mm:ss.fff}] {Cap(message)}");

    /// <summary>Categorized trace line.</summary>
    internal static void Log(string category, string message) =>
        Write($"[{DateTime.Now:HH:mm:ss.fff}] [{Cap(category)}] {Cap(message)}");

    // === Stderr capture file (headless.err.log) ======================
    internal static string ErrLogPath =>
        Path.Combine(LogDir, "headless.err.log");

    internal static void Err(string message)
    {
        lock (_writeLock)
        {
            try
            {
                message ??= "";
                // Larger ceiling than the line channel.
                if (message.Length > 16_384)
                    message = message[..16_384] + "... (truncated)";
                var line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}\n";
                var bytes = System.Text.Encoding.UTF8.GetBytes(line);
                // FileShare.ReadWrite lets other handles keep this file open for reading or
                // writing during the append.
                using (var fs = new FileStream(ErrLogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    // flushToDisk pushes the bytes past the OS cache before the stream closes.
                    fs.Flush(flushToDisk: true);
                }
            }
            catch { }
        }
    }

    /// <summary>Writes the message to stdout and as a timestamped line to the log file.</summary>
    internal static void Echo(string message)
    {
        try { Console.WriteLine(message); } catch { }
        Line(message);
    }

    private static string Cap(string? message)
    {
        message ??= "";
        // A 5000-character message becomes its first 4096 characters followed by "...
        // (truncated)", all on one line.
        message = message.Replace('\r', ' ').Replace('\n', ' ');
        return message.Length <= MaxMessageLength ? message : message[..MaxMessageLength] + "... (truncated)";
    }

    private static void Write(string line)
    {
        lock (_writeLock)
        {
            try
            {
                // Date rotation follows the local date, not only the process start date.
                var currentLogPath = CurrentLogPath;
                if (currentLogPath != _lastSeenLogPath)
                {
                    _lastSeenLogPath = currentLogPath;
                    CleanupOldLogs(LogDir);
                }

                File.AppendAllText(currentLogPath, line + "\n");
            }
            catch { }
        }
    }
}
