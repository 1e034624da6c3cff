/*
 * Asks Windows for the final path of an existing directory by opening a handle to it and querying
 * the name behind that handle, then removes the extended-length prefix from the result. Any
 * failure, from a path that cannot be opened to a native error, ends in null rather than an
 * exception.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Resolves the real Windows path of a directory, following symbolic links and
/// directory junctions.
/// </summary>
public static class Win32Path
{
    /// <summary>
    /// Zero also selects the drive-letter volume form, so results look like \\?\C:\... before the
    /// prefix is removed.
    /// </summary>
    private const uint FILE_NAME_NORMALIZED = 0;
    /// <summary>
    /// CreateFileW needs this flag to open a handle to a directory rather than to a file.
    /// </summary>
    private const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    private const uint OPEN_EXISTING = 3;
    private const uint FILE_SHARE_READ = 1;
    private const uint FILE_SHARE_WRITE = 2;
    private const uint FILE_SHARE_DELETE = 4;

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(
        string lpFileName,
        uint dwDesiredAccess,
        uint dwShareMode,
        IntPtr lpSecurityAttributes,
        uint dwCreationDisposition,
        uint dwFlagsAndAttributes,
        IntPtr hTemplateFile);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(
        SafeFileHandle hFile,
        StringBuilder lpszFilePath,
        uint cchFilePath,
        uint dwFlags);

    /// <summary>
    /// Returns the fully-resolved normalized path of <paramref name="directoryPath"/>,
    /// or null if the path cannot be resolved.
    /// </summary>
    public static string? GetFinalPath(string directoryPath)
    {
        try
        {
            // Access 0 asks for no read or write rights, only a handle to query, and full sharing
            // avoids blocking other users of the directory.
            using var handle = CreateFileW(
                directoryPath,
                0,
                FILE_SHARE_READ | FILE_SHARE_WRITE | FILE_SHARE_DELETE,
                IntPtr.Zero,
                OPEN_EXISTING,
                FILE_FLAG_BACKUP_SEMANTICS,
                IntPtr.Zero);

            if (handle.IsInvalid) return null;

            var sb = new StringBuilder(1024);
            // On success the return value is the length without the terminator; when the buffer is
            // too small it is the size needed including the terminator, which the retry below
            // handles.
            var result = GetFinalPathNameByHandleW(handle, sb, (uint)sb.Capacity, FILE_NAME_NORMALIZED);
            if (result == 0) return null;
            if (result >= (uint)sb.Capacity)
            {
                sb.EnsureCapacity((int)result + 1);
                result = GetFinalPathNameByHandleW(handle, sb, (uint)sb.Capacity, FILE_NAME_NORMALIZED);
                if (result == 0 || result >= (uint)sb.Capacity) return null;
            }

            // Examples: \\?\C:\work becomes C:\work, and \\?\UNC\server\share becomes
            // \\server\share by dropping the 8-character prefix and restoring the leading double
            // backslash.
            var path = sb.ToString();
            // Strip the \\?\ prefix that the Win32 API returns for resolved paths
            if (path.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
                path = @"\\" + path[8..];
            else if (path.StartsWith(@"\\?\", StringComparison.Ordinal))
                path = path[4..];
            return path;
        }
        catch
        {
            return null;
        }
    }
}
