using System.Diagnostics;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Headless;

/// <summary>
/// Launches the version picker as a SEPARATE process (the daemon has no interactive desktop).
///
/// Settle-wait rather than fire-and-forget: start the picker, wait up to <see cref="SettleWaitMs"/>.
/// An open picker doesn't exit, so an exit inside the window means the picker DIED instantly —
/// flaky spawn, missing runtime — and that's truthfully "not available": return false so consumers
/// route to their timeout/keep-old paths instead of logging a phantom "picker is open".
/// Only a picker that SURVIVES the window (or whose probe failed) reports true.
/// </summary>
public sealed class ProcessVersionPickerLauncher : IVersionPickerLauncher
{
    private const int SettleWaitMs = 1500;

    public bool Launch(VersionPickerLaunchRequest request)
    {
        // A failure to start throws out of Launch; only a null result is mapped to false below.
        var proc = Process.Start(new ProcessStartInfo
        {
            FileName = request.ExePath,
            UseShellExecute = false,
            ArgumentList = { "--reason", request.Reason, "--installed", request.InstalledVersion, "--app-dir", request.AppDir },
        });
        try
        {
            // A null process or an exit within 1500 ms means false. If WaitForExit itself throws,
            // the spawn is trusted and the result is true.
            try { if (proc is null || proc.WaitForExit(SettleWaitMs)) return false; }
            catch { /* probe unavailable: trust the spawn */ }
            return true;
        }
        finally { proc?.Dispose(); }
    }
}
