using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace QuaraLia.Services;

/// <summary>
/// Writes a minidump of this process (dbghelp's MiniDumpWriteDump, Windows only) into the
/// ui-hangs folder and keeps only the newest dumps there.
/// </summary>
public static class MiniDumpWriter
{
    public static string DiagDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuaraLia", "ui-hangs");

    // MiniDumpWithDataSegs | MiniDumpWithHandleData | MiniDumpWithThreadInfo
    private const uint DumpType = 0x1 | 0x4 | 0x1000;

    [DllImport("dbghelp.dll", SetLastError = true)]
    private static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeFileHandle hFile,
        uint dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

    public static MiniDumpOutcome Write(string path, int maxRetained)
    {
        if (!OperatingSystem.IsWindows()) return MiniDumpOutcome.PreflightFailure;
        FileStream stream;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("UIHANG", $"Minidump preflight failed: {ex.Message}");
            return MiniDumpOutcome.PreflightFailure;
        }

        bool ok;
        using (stream)
        using (var process = Process.GetCurrentProcess())
        {
            ok = MiniDumpWriteDump(process.Handle, (uint)process.Id, stream.SafeFileHandle,
                DumpType, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
        }
        if (!ok)
        {
            DiagnosticLogger.Log("UIHANG", $"MiniDumpWriteDump failed (error {Marshal.GetLastWin32Error()}).");
            try { File.Delete(path); } catch { }
            return MiniDumpOutcome.Failed;
        }
        Prune(Path.GetDirectoryName(path)!, maxRetained);
        return MiniDumpOutcome.Written;
    }

    private static void Prune(string dir, int maxRetained)
    {
        try
        {
            foreach (var old in new DirectoryInfo(dir).GetFiles("*.dmp")
                         .OrderByDescending(f => f.LastWriteTimeUtc).Skip(Math.Max(1, maxRetained)))
            {
                try { old.Delete(); } catch { }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("UIHANG", $"Minidump pruning failed: {ex.Message}");
        }
    }
}
