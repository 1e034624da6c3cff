using System.Diagnostics;
using System.IO;

namespace QuaraLia;

/// <summary>
/// Opens a node's sign-in URL in a browser profile of its own, one persistent profile directory
/// per machine, so each machine's account stays signed in apart from the others.
/// </summary>
public static class OAuthBrowserLauncher
{
    public static string GetMachineProfileDir(string machineId)
    {
        var safe = string.Concat((machineId ?? "").Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_'));
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "QuaraLia", "browser-profiles", safe);
    }

    public static void OpenUrlInPersistentProfile(string url, string profileDir)
    {
        Directory.CreateDirectory(profileDir);
        var psi = new ProcessStartInfo("msedge") { UseShellExecute = true };
        psi.ArgumentList.Add($"--user-data-dir={profileDir}");
        psi.ArgumentList.Add("--new-window");
        psi.ArgumentList.Add(url);
        Process.Start(psi);
    }
}
