using System.Text;

namespace QuaraLia.Core.Services;

/// <summary>
/// Writes the stand-in "browser" the login child is given as BROWSER: instead of opening a page
/// it writes the URL it is called with into a file the login manager polls.
/// </summary>
public static class OAuthLoginStubWriter
{
    /// <summary>Writes the stub into <paramref name="dir"/> and returns its path.</summary>
    public static async Task<string> WriteAsync(string dir, string urlFile, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        if (OperatingSystem.IsWindows())
        {
            var path = Path.Combine(dir, "browser-stub.cmd");
            await File.WriteAllTextAsync(path, $"@echo off\r\necho %1> \"{urlFile}\"\r\n", Encoding.ASCII, ct).ConfigureAwait(false);
            return path;
        }
        var sh = Path.Combine(dir, "browser-stub.sh");
        await File.WriteAllTextAsync(sh, $"#!/bin/sh\nprintf '%s' \"$1\" > '{urlFile.Replace("'", "'\\''")}'\n", new UTF8Encoding(false), ct).ConfigureAwait(false);
        File.SetUnixFileMode(sh, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return sh;
    }
}
