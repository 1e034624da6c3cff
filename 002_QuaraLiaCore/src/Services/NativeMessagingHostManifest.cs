using System.Text;
using System.Text.Json;

namespace QuaraLia.Core.Services;

public static class NativeMessagingHostManifest
{
    /// <summary>
    /// Windows expands cmd.exe's command line before decoding it, so any byte of
    /// the launched path that is 0x80+ AND maps under the active console code
    /// page is rewritten into that code page's single-byte encoding - turning
    /// the path into a non-existent one. An ASCII-only launcher sidesteps the
    /// decode regardless of the user's install location. LocalAppData is tried
    /// first, then AppData, then UserProfile - never Path.GetTempPath(), which
    /// Windows does not guarantee to be ASCII-only.
    /// </summary>
    public static string? BuildCmd(string imlApiExePath, Func<string, string?>? env = null)
    {
        var target = imlApiExePath;
        var getenv = env ?? Environment.GetEnvironmentVariable;
        var launchTarget = LaunchTarget(target, getenv);
        // No profile variable prefix leaves an ASCII-only remainder of the exe path:
        // the launch file cannot be made unambiguous, so the caller must not register one.
        return launchTarget is null ? null : $"@echo off\r\n\"{launchTarget}\" --native-host\r\n";
    }

    private static readonly string[] ProfileEnvVars = { "LOCALAPPDATA", "APPDATA", "USERPROFILE" };

    /// <summary>
    /// An ASCII path is used as-is. Otherwise the first profile variable whose value prefixes the
    /// path replaces that prefix, as long as the rest is ASCII. With
    /// LOCALAPPDATA=C:\Users\Ä\AppData\Local, the exe
    /// C:\Users\Ä\AppData\Local\QuaraLia\iml-api\iml-api.exe becomes
    /// %LOCALAPPDATA%\QuaraLia\iml-api\iml-api.exe.
    /// </summary>
    private static string? LaunchTarget(string exePath, Func<string, string?> env)
    {
        if (IsAscii(exePath)) return EscapePercent(exePath);
        foreach (var variable in ProfileEnvVars)
        {
            var value = env(variable);
            if (string.IsNullOrEmpty(value)) continue;
            // Trimming the trailing backslash lets "C:\Data\" and "C:\Data" both pass the
            // separator check below.
            var root = value.TrimEnd('\\');
            // The length test keeps the index in range. Requiring '\' right after the root stops
            // "C:\Data" from matching "C:\Data2\...".
            if (exePath.Length > root.Length &&
                exePath.StartsWith(root, StringComparison.OrdinalIgnoreCase) &&
                exePath[root.Length] == '\\')
            {
                var tail = exePath[root.Length..];
                if (IsAscii(tail))
                    return $"%{variable}%{EscapePercent(tail)}";
            }
        }
        return null;
    }

    /// <summary>
    /// Doubling % stops cmd.exe from expanding a literal percent in the path as a variable.
    /// </summary>
    private static string EscapePercent(string s) => s.Replace("%", "%%");

    /// <summary>
    /// Any UTF-16 unit above 127 counts as non-ASCII, surrogate halves included.
    /// </summary>
    private static bool IsAscii(string s)
    {
        foreach (var c in s)
            if (c > 127) return false;
        return true;
    }

    /// <summary>
    /// "name" must equal the registrar's HostName, and the allowed extension its ExtensionId.
    /// "path" is the .cmd launcher on Windows and the executable itself on macOS.
    /// </summary>
    public static string Build(string cmdPath)
    {
        using var ms = new MemoryStream();
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("name", "quaralia_browser_bridge");
            writer.WriteString("description", "QuaraLia browser pairing bridge");
            writer.WriteString("path", cmdPath);
            writer.WriteString("type", "stdio");
            writer.WriteStartArray("allowed_extensions");
            writer.WriteStringValue("browser-mesh@quaralia.com");
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // GetBuffer can be longer than the written data, so only Length bytes are decoded. The
        // writer is disposed first so its output is flushed.
        return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
    }
}
