using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services;

/// <summary>
/// npm installs the Claude CLI on Windows as a <c>claude.cmd</c> shim that runs
/// <c>node "%dp0%\node_modules\...\cli.js" %*</c>. Launching the shim passes every argument through
/// cmd.exe; this helper finds the node executable and script the shim wraps, so callers launch
/// those directly.
/// </summary>
internal static class CliCmdShim
{
    private static readonly Regex ScriptRef = new(
        "\"%(?:~)?dp0%?\\\\?([^\"]+?\\.(?:js|mjs|cjs))\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    internal static bool IsCmdShim(string path) =>
        path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
        || path.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);

    /// <summary>The (node, script) pair the shim runs, or null when either cannot be found.</summary>
    internal static (string node, string script)? TryResolveNodeEntry(string shimPath)
    {
        string text;
        try { text = File.ReadAllText(shimPath); }
        catch (Exception) { return null; }
        var m = ScriptRef.Match(text);
        if (!m.Success) return null;
        var dir = Path.GetDirectoryName(Path.GetFullPath(shimPath)) ?? "";
        var script = Path.GetFullPath(Path.Combine(dir, m.Groups[1].Value.Replace('\\', Path.DirectorySeparatorChar)));
        if (!File.Exists(script)) return null;
        // npm puts node.exe beside the shim when node is bundled; otherwise node comes from PATH.
        var local = Path.Combine(dir, OperatingSystem.IsWindows() ? "node.exe" : "node");
        var node = File.Exists(local) ? local : CliExecutableResolver.FindOnPath("node");
        return node is null ? null : (node, script);
    }
}
