using System.Diagnostics;
using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services;

/// <summary>
/// Recognises the sign-in URL the <c>claude</c> login prints or hands to its BROWSER: finds it in
/// a line of output, undoes cmd.exe echo escaping, checks it is an https OAuth URL of Anthropic,
/// and gives a loggable prefix without the query (which carries the one-time state).
/// </summary>
public static class OAuthBrowserLauncher
{
    public static readonly Regex OAuthUrlRegex = new(
        @"https://[^\s""'<>]*oauth[^\s""'<>]*", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly string[] OAuthHosts = { "claude.ai", "claude.com", "anthropic.com" };

    /// <summary>Drops cmd.exe's '^' escapes and stray quotes around a URL echoed by a .bat stub.</summary>
    public static string SanitizeBatEchoedUrl(string url) =>
        (url ?? "").Replace("^", "").Trim().Trim('"', '\'').Trim();

    public static bool IsLikelyOAuthUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return false;
        var hostOk = OAuthHosts.Any(h => uri.Host.Equals(h, StringComparison.OrdinalIgnoreCase)
                                         || uri.Host.EndsWith("." + h, StringComparison.OrdinalIgnoreCase));
        return hostOk && uri.AbsolutePath.Contains("oauth", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Scheme, host and path only; "(none)" when the text is no URL.</summary>
    public static string ExtractUrlPrefix(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) ? uri.GetLeftPart(UriPartial.Path) : "(none)";

    /// <summary>A machine's own persistent browser profile folder, so each node's account stays signed in apart.</summary>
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
