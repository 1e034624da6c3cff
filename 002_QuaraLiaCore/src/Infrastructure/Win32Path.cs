namespace QuaraLia.Core.Infrastructure;

using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// Resolves a directory path through its links to the final target.
/// </summary>
/// <remarks>
/// <para>
/// <c>Path.GetFullPath</c> only normalizes syntactically — a symlink or junction component is
/// preserved verbatim, so comparing raw paths across a link misses aliases.
/// </para>
/// <para>
/// On Windows the directory is opened with <c>CreateFileW</c> (no data access, full sharing,
/// backup semantics so a directory can be opened) and <c>GetFinalPathNameByHandleW</c> asks the
/// kernel for the resolved path; the <c>\\?\</c> long-path prefix is stripped. Elsewhere a
/// <c>Directory.ResolveLinkTarget</c> walk resolves the path segment by segment.
/// </para>
/// <para>
/// Returns <c>null</c> if the path cannot be opened or resolved — callers treat that as
/// "unresolvable, keep the syntactically-normalized value".
/// </para>
/// </remarks>
public static class Win32Path
{
    /// <summary>
    /// With this value of 0, the call also returns a drive-letter (DOS) volume path rather than a
    /// volume GUID path.
    /// </summary>
    private const uint FILE_NAME_NORMALIZED = 0x0;
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000; // required to open a directory
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint FILE_SHARE_WRITE = 0x00000002;
    private const uint FILE_SHARE_DELETE = 0x00000004;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes,
        uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

    /// <inheritdoc cref="Win32Path"/>
    public static string? GetFinalPath(string directoryPath)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Directory.Exists (raw relative or absolute) → GetFullPath → ResolveChain.
            try
            {
                // Directory.Exists follows links. A missing path or a regular file returns null.
                if (!Directory.Exists(directoryPath)) return null;
                var full = Path.GetFullPath(directoryPath);
                return ResolveChain(full);
            }
            catch
            {
                return null;
            }
        }

        // dwDesiredAccess = 0: no data access needed, only identity.
        // Share = READ|WRITE|DELETE so the open never blocks behind a concurrent caller.
        try
        {
            using var handle = CreateFileW(
                directoryPath,
                0,
                FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
                IntPtr.Zero,
                OPEN_EXISTING,
                FILE_FLAG_BACKUP_SEMANTICS,
                IntPtr.Zero);
            // A missing path yields an invalid handle, not an exception.
            if (handle.IsInvalid) return null;

            var sb = new StringBuilder(1024);
            // On success the return value is the length without the terminator. If the buffer is
            // too small it is the required size including the terminator, hence the >= test.
            var required = GetFinalPathNameByHandleW(handle, sb, (uint)sb.Capacity, FILE_NAME_NORMALIZED);
            // 0 = call failed; >= capacity means buffer too small — grow once to
            // the exact required length and retry rather than truncating.
            if (required == 0) return null;
            if (required >= sb.Capacity)
            {
                // If the cast overflows it throws, and the catch below turns that into null.
                sb.EnsureCapacity(checked((int)required + 1));
                required = GetFinalPathNameByHandleW(handle, sb, (uint)sb.Capacity, FILE_NAME_NORMALIZED);
                // If the path grew between the two calls, this returns null instead of looping.
                if (required == 0 || required >= sb.Capacity) return null;
            }

            var final = sb.ToString();
            // Strip the '\\?\' long-path prefix before comparing against a
            // Path.GetFullPath-normalized value (which never carries it).
            const string longPathPrefix = @"\\?\";
            const string uncPrefix = @"\\?\UNC\";
            if (final.StartsWith(uncPrefix, StringComparison.Ordinal))
                final = @"\\" + final.Substring(uncPrefix.Length);
            else if (final.StartsWith(longPathPrefix, StringComparison.Ordinal))
                final = final.Substring(longPathPrefix.Length);

            return final;
        }
        catch
        {
            return null;
        }
    }

    // POSIX-only resolution walk: resolves the already-normalized absolute path one segment at a
    // time, following each link and re-walking its target's segments.
    private static string? ResolveChain(string full)
    {
        var root = Path.GetPathRoot(full);
        if (string.IsNullOrEmpty(root)) root = Path.DirectorySeparatorChar.ToString();

        var pending = new Stack<string>();
        PushSegments(pending, full);

        var resolved = root;
        // hops counts followed links, not segments. A loop such as a→b→a fails at the 65th follow.
        var hops = 0;
        while (pending.Count > 0)
        {
            var seg = pending.Pop();
            if (seg == ".") continue;
            // ".." is applied to the already-resolved physical path, so after a link it climbs the
            // target's parent. At the root, GetDirectoryName gives null and resolved stays at the
            // root.
            if (seg == "..")
            {
                var parent = Path.GetDirectoryName(resolved);
                resolved = string.IsNullOrEmpty(parent) ? root : parent;
                continue;
            }

            var candidate = Path.Combine(resolved, seg);
            FileSystemInfo? link = null;
            // returnFinalTarget is false so the chain is followed one link at a time, and each hop
            // counts toward the cap.
            try { link = Directory.ResolveLinkTarget(candidate, returnFinalTarget: false); }
            catch
            {
                // Not a link / entry vanished / unsupported on this volume — keep the segment
                // verbatim and continue.
            }

            if (link is null)
                resolved = candidate;
            else
            {
                if (++hops > 64)
                {
                    CoreDiagnostics.Log("WIN32_PATH", $"ResolveChain gave up after {64} symlink hops (cycle or too-deep chain) while resolving '{full}' — reported to the caller as unresolvable");
                    return null; // cycle or absurd depth — give up
                }
                // Restart from the target's root and walk the target's own segments.
                var targetFull = link.FullName;
                var targetRoot = Path.GetPathRoot(targetFull);
                resolved = string.IsNullOrEmpty(targetRoot) ? root : targetRoot;
                // The target's segments land on top of the stack, ahead of the original path's
                // remaining ones. Example: for /a/b/c with /a/b → /x/y, the walk continues x, y, c
                // and ends at /x/y/c.
                PushSegments(pending, targetFull);
            }
        }

        // Segments that are not links, or no longer exist, stay verbatim in the result.
        return resolved;
    }

    /// <summary>Pushes the path's own segments onto the pending stack, last (deepest) segment first,
    /// so the stack pops them in order from the root down.</summary>
    private static void PushSegments(Stack<string> pending, string path)
    {
        // RemoveEmptyEntries drops the empty piece before a leading "/" and any doubled
        // separators. The root is tracked separately.
        var parts = path.Split(
            new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
            StringSplitOptions.RemoveEmptyEntries);
        for (var j = parts.Length - 1; j >= 0; j--)
            pending.Push(parts[j]);
    }
}
