using System.Diagnostics;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Resolves paths to OS-supplied executables (<c>powershell.exe</c>, <c>cmd.exe</c>, the POSIX
/// shell, …) from fully-absolute system locations rather than the child process's inherited PATH.
/// </summary>
/// <remarks>
/// Launching a program by a bare name lets Windows resolve it through the search order — which
/// begins with the current working directory. Seeding the CWD with a planted exe therefore hijacks
/// the launch. Resolving through the OS's special folders instead puts every launch on a
/// fully-qualified path, so there is no name-resolution step to poison. The callers refuse to
/// launch at all if the system folder cannot be resolved, rather than falling back to the
/// hijackable relative name.
/// </remarks>
public static class SystemPaths
{
    /// <summary>
    /// A fully-qualified path to the system executable <paramref name="relativePath"/> under the
    /// Windows system folder (e.g. <c>SystemPaths.SystemExe(Path.Combine("WindowsPowerShell","v1.0","powershell.exe"))</c>).
    /// Throws <see cref="InvalidOperationException"/> if no absolute system folder can be resolved —
    /// callers should refuse to proceed rather than launch <paramref name="relativePath"/> bare.
    /// </summary>
    public static string SystemExe(string relativePath)
    {
        // GetFolderPath returns an empty string when the folder cannot be resolved (for example
        // off Windows), so emptiness is the only failure signal checked here.
        string systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System);
        if (string.IsNullOrEmpty(systemDir))
        {
            // The known system folder could not be resolved; fall back to the SystemRoot
            // environment variable.
            string? systemRoot = Environment.GetEnvironmentVariable("SystemRoot");
            // An unset or empty SystemRoot leaves systemDir empty, which makes the check below
            // throw.
            if (!string.IsNullOrEmpty(systemRoot))
                systemDir = Path.Combine(systemRoot, "System32");
        }
        // The fully-qualified test also rejects a relative SystemRoot such as "Windows". Combining
        // that with System32 would yield a CWD-relative path, the very lookup this class exists to
        // avoid.
        if (string.IsNullOrEmpty(systemDir) || !Path.IsPathFullyQualified(systemDir))
            throw new InvalidOperationException(
                $"Cannot resolve the System32 directory — refusing to launch '{relativePath}' by relative name (CWD-planting risk)");
        return Path.Combine(systemDir, relativePath);
    }

    /// <summary>Fully-qualified <c>powershell.exe</c>.</summary>
    public static string PowerShellExe => SystemExe(Path.Combine("WindowsPowerShell", "v1.0", "powershell.exe"));

    /// <summary>Fully-qualified <c>cmd.exe</c>.</summary>
    public static string CmdExe => SystemExe("cmd.exe");

    /// <summary>
    /// Fully-qualified <c>explorer.exe</c> in the Windows folder.
    /// </summary>
    public static string ExplorerExe
    {
        get
        {
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // Unlike SystemExe, SystemRoot is used as is, with no "System32" appended, because
            // explorer.exe lives in the Windows folder itself.
            if (string.IsNullOrEmpty(windowsDir))
                windowsDir = Environment.GetEnvironmentVariable("SystemRoot") ?? string.Empty;
            if (string.IsNullOrEmpty(windowsDir) || !Path.IsPathFullyQualified(windowsDir))
                throw new InvalidOperationException(
                    "Cannot resolve the Windows directory — refusing to launch 'explorer.exe' by relative name (CWD-planting risk)");
            return Path.Combine(windowsDir, "explorer.exe");
        }
    }

    /// <summary>
    /// <c>$env:ComSpec</c> if it is a fully-qualified path; otherwise the System32 <c>cmd.exe</c>.
    /// </summary>
    /// <remarks>
    /// Refusing a non-absolute value (CWD-relative / PATH-resolved) matches the System32
    /// hardening above.
    /// </remarks>
    public static string ComSpecOrCmdExe => ResolveComSpec(Environment.GetEnvironmentVariable("ComSpec"));

    /// <summary>
    /// Pure decision helper, factored out for unit testing. Returns <paramref name="comSpec"/> when
    /// it is a fully-qualified path; otherwise <see cref="CmdExe"/> (also fully-qualified — throws
    /// <see cref="InvalidOperationException"/> if the system folder cannot be resolved).
    /// </summary>
    internal static string ResolveComSpec(string? comSpec)
    {
        // Whitespace-only ComSpec counts as unset. A bare "cmd.exe" is not fully qualified and
        // also falls back.
        if (string.IsNullOrWhiteSpace(comSpec) || !Path.IsPathFullyQualified(comSpec))
            return CmdExe;
        return comSpec;
    }

    /// <summary>
    /// Fully-qualified <c>/bin/sh</c> — the POSIX shell every non-Windows cmd surface runs through.
    /// </summary>
    /// <remarks>
    /// Unlike <see cref="SystemExe"/>, this does not fail closed: <c>/bin/sh</c> is a fixed
    /// filesystem anchor, not a location resolved from an environment variable, so it has no
    /// name-resolution step to poison.
    /// </remarks>
    public static string ShellExe => "/bin/sh";

    /// <summary>
    /// Sets a <see cref="ProcessStartInfo"/> to run <paramref name="command"/> through the platform
    /// shell — <c>cmd.exe /c "&lt;command&gt;"</c> on Windows, <c>/bin/sh -c &lt;command&gt;</c>
    /// elsewhere. Stream redirection and <c>UseShellExecute</c> stay with the caller.
    /// </summary>
    public static void SetShellCommand(ProcessStartInfo psi, string command)
    {
        if (OperatingSystem.IsWindows())
        {
            psi.FileName = CmdExe;
            // This goes through Arguments, not ArgumentList, because ArgumentList would
            // backslash-escape embedded quotes, which cmd does not undo. The command is sent as
            // one quoted string for cmd's own /c parsing.
            psi.Arguments = "/c \"" + command + "\"";
        }
        else
        {
            psi.FileName = ShellExe;
            // ArgumentList hands the command to sh as a single argv entry, so it needs no extra
            // quoting here.
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);
        }
    }

    /// <summary>
    /// Returns <paramref name="path"/> when it is a fully-qualified path, otherwise <c>null</c>:
    /// an empty or relative (CWD-planting risk) value carries no usable absolute location and is
    /// refused.
    /// </summary>
    public static string? QualifiedOrNull(string? path)
    {
        // Null and empty both map to null, the same as a relative path.
        if (string.IsNullOrEmpty(path) || !Path.IsPathFullyQualified(path))
            return null;
        return path;
    }
}
