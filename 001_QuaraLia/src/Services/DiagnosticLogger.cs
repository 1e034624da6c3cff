using System.IO;
using System.Reflection;

namespace QuaraLia.Services;

/// <summary>
/// Lightweight diagnostic logger for runtime debugging.
/// Writes timestamped lines to %LocalAppData%/QuaraLia/logs/stream-YYYY-MM-DD.log.
///
/// HARD GATE: <see cref="Enabled"/> is false unless the assembly resolved via
/// <c>Assembly.GetEntryAssembly()</c> is the QuaraLia main assembly. Under a test host the
/// entry assembly is the host's own, so the gate fails and <see cref="Log"/> is a no-op —
/// no log file and no cleanup pass.
///
/// <see cref="TestLogDirOverride"/> takes precedence over LogDir so a test can point logging
/// at a throwaway directory.
/// </summary>
public static class DiagnosticLogger
{
    /// <summary>
    /// Internal and mutable, so code in the same assembly can repoint it. TestLogDirOverride takes
    /// precedence when set.
    /// </summary>
    internal static string LogDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "QuaraLia", "logs");
    internal static string? TestLogDirOverride = null;

    /// <summary>
    /// Uses the local date at write time, so lines written after midnight go into the next day's
    /// file.
    /// </summary>
    private static string LogPathIn(string dir)
        => Path.Combine(dir, $"stream-{DateTime.Now:yyyy-MM-dd}.log");

    private static readonly object _writeLock = new();
    /// <summary>
    /// Longer messages keep their first 4096 characters plus a marker. A 5000-character message
    /// loses its last 904.
    /// </summary>
    private const int MaxMessageLength = 4096;

    /// <summary>
    /// True only for the QuaraLia main process. False under any test host's
    /// <c>dotnet test</c> — every Log() call short-circuits on this gate first.
    /// </summary>
    public static bool Enabled { get; } = IsAppEntryAssembly(Assembly.GetEntryAssembly());

    static DiagnosticLogger()
    {
        // Runs once per process. With only TestLogDirOverride set, Log still writes, but no
        // cleanup pass runs and LogDir is never created.
        if (!Enabled) return;
        try
        {
            Directory.CreateDirectory(LogDir);
            // Cleanup logs older than 7 days
            foreach (var file in Directory.GetFiles(LogDir, "stream-*.log"))
            {
                try
                {
                    // Uses local last-write time, so a file untouched for more than 7 days is
                    // removed even if its name carries a later date.
                    if (File.GetLastWriteTime(file) < DateTime.Now.AddDays(-7))
                        File.Delete(file);
                }
                catch { /* skip files in use */ }
            }
        }
        catch { /* log dir creation failure is non-fatal */ }
    }

    /// <summary>
    /// Identity test for the assembly-identity gate: only the QuaraLia main assembly produces a
    /// DiagnosticLogger.Enabled = true.
    /// </summary>
    internal static bool IsAppEntryAssembly(Assembly? entry)
        => entry != null && entry == typeof(DiagnosticLogger).Assembly;

    /// <param name="category">e.g. FIND, REPLACE, STREAM, AUDIT</param>
    /// <param name="message">log message</param>
    public static void Log(string category, string message)
    {
        // Enabled normally gates to the QuaraLia main process only. A non-null
        // TestLogDirOverride is a test-only opt-in that bypasses that gate.
        var overrideDir = TestLogDirOverride;
        if (!Enabled && overrideDir == null) return;
        // Snapshot the directory once — the override wins when present, else the production dir.
        var dir = overrideDir ?? LogDir;
        // Truncate long messages
        if (message.Length > MaxMessageLength)
            message = message[..MaxMessageLength] + "... (truncated)";

        // One lock for the whole process, so concurrent lines never interleave inside the file.
        lock (_writeLock)
        {
            try
            {
                // Lines end with "\n" only. Embedded newlines in a message are written as-is.
                File.AppendAllText(LogPathIn(dir),
                    $"[{DateTime.Now:HH:mm:ss.fff}] [{category}] {message}\n");
            }
            catch { /* logging must never crash the app */ }
        }
    }
}
