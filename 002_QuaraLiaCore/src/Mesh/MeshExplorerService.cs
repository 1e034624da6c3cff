using System.Text;
using System.Text.Json;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Serves explorer.getTree / explorer.readFile / explorer.writeFile over the mesh: the file browser
/// of a chat session's project, with the desktop relay's rules. Paths are relative to the working
/// directory of the session named by <c>sessionId</c>; absolute, UNC, traversing, reserved or
/// linked paths are refused, files over 10 MB and binary files are not served, and writes only
/// replace the text of existing files.
/// </summary>
public sealed class MeshExplorerService : IDisposable
{
    private const int MaxFileBytes = 10 * 1024 * 1024;

    /// <summary>Folders and files the tree never lists.</summary>
    private static readonly HashSet<string> HiddenNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".git", ".vs", ".idea", "node_modules", "bin", "obj",
    };

    private static readonly HashSet<string> HiddenExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".suo", ".user", ".pdb",
    };

    private readonly Func<string, string?> _workingDirResolver;

    /// <param name="workingDirResolver">Maps a chat session id to its working directory (null when
    /// the session is unknown).</param>
    public MeshExplorerService(Func<string, string?> workingDirResolver)
    {
        _workingDirResolver = workingDirResolver;
    }

    public void Register(MeshRouter router)
    {
        router.Register("explorer.getTree", HandleGetTree);
        router.Register("explorer.readFile", HandleReadFile);
        router.Register("explorer.writeFile", HandleWriteFile);
    }

    private Task<object?> HandleGetTree(MeshCommandFrame command, MeshConnectionContext _)
    {
        var (fullPath, path, normalizedRoot) = ResolvePath(command.Params, allowEmpty: true);
        if (!Directory.Exists(fullPath))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Directory not found");
        CheckSymlinks(fullPath, normalizedRoot);

        var rootDir = new DirectoryInfo(fullPath);
        var rootName = normalizedRoot.TrimEnd(Path.DirectorySeparatorChar);
        var entries = new List<object>();
        // Hidden entries and linked directories are left out; directories come first, then
        // files, each sorted case-insensitively. Paths use '/' so the client can send them back.
        foreach (var dir in rootDir.GetDirectories()
            .Where(d => !d.Attributes.HasFlag(FileAttributes.Hidden)
                        && !d.Attributes.HasFlag(FileAttributes.ReparsePoint)
                        && !HiddenNames.Contains(d.Name))
            .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase))
        {
            var relative = Path.GetRelativePath(rootName, dir.FullName).Replace('\\', '/');
            entries.Add(new { name = dir.Name, path = relative, isDir = true, extension = (string?)null });
        }
        foreach (var file in rootDir.GetFiles()
            .Where(f => !f.Attributes.HasFlag(FileAttributes.Hidden)
                        && !HiddenNames.Contains(f.Name)
                        && !HiddenExtensions.Contains(f.Extension))
            .OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase))
        {
            var relative = Path.GetRelativePath(rootName, file.FullName).Replace('\\', '/');
            entries.Add(new { name = file.Name, path = relative, isDir = false, extension = file.Extension });
        }
        return Task.FromResult<object?>(new { path, entries });
    }

    private async Task<object?> HandleReadFile(MeshCommandFrame command, MeshConnectionContext connection)
    {
        var (fullPath, path, normalizedRoot) = ResolvePath(command.Params, allowEmpty: false);
        if (!File.Exists(fullPath))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "File not found");
        CheckSymlinks(fullPath, normalizedRoot);

        byte[] bytes;
        await using (var fs = File.Open(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (fs.Length > MaxFileBytes)
                throw new MeshErrorException(MeshErrorCodes.InvalidParams, "File too large (>10 MB)");
            bytes = new byte[fs.Length];
            // The file may shrink between the length check and the read; the buffer is cut to
            // what was read.
            var total = 0;
            int read;
            while (total < bytes.Length
                   && (read = await fs.ReadAsync(bytes.AsMemory(total), connection.ConnectionAborted)) > 0)
                total += read;
            if (total < bytes.Length) Array.Resize(ref bytes, total);
        }
        // A zero byte in the first 8 KB marks the file as binary.
        if (Array.IndexOf(bytes, (byte)0, 0, Math.Min(8192, bytes.Length)) >= 0)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Binary file — cannot read as text");
        return new { path, content = Encoding.UTF8.GetString(bytes) };
    }

    private async Task<object?> HandleWriteFile(MeshCommandFrame command, MeshConnectionContext connection)
    {
        var (fullPath, path, normalizedRoot) = ResolvePath(command.Params, allowEmpty: false);
        // An empty string is a valid content; only an absent one is refused.
        var content = OptionalString(command.Params, "content")
            ?? throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Missing required parameter: content");
        var contentBytes = Encoding.UTF8.GetBytes(content);
        if (contentBytes.Length > MaxFileBytes)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Content too large (>10 MB)");
        // Only existing files are edited.
        if (!File.Exists(fullPath))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "File does not exist — creating new files is not allowed");
        CheckSymlinks(fullPath, normalizedRoot);

        // The handle is exclusive, so nothing else can touch the file between the binary check, the
        // truncate and the rewrite.
        await using var fs = File.Open(fullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        if (fs.Length > MaxFileBytes)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Existing file too large to verify (>10 MB)");
        var original = new byte[fs.Length];
        await fs.ReadExactlyAsync(original, connection.ConnectionAborted);
        if (Array.IndexOf(original, (byte)0, 0, Math.Min(8192, original.Length)) >= 0)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Binary file — cannot write as text");
        try
        {
            fs.SetLength(0);
            await fs.WriteAsync(contentBytes);
            await fs.FlushAsync();
        }
        catch (Exception ex)
        {
            // A failed write puts the original bytes back through the same handle.
            fs.SetLength(0);
            await fs.WriteAsync(original);
            await fs.FlushAsync();
            CoreDiagnostics.Log("MESH", $"explorer.writeFile ({path}) failed, original restored: {ex.Message}");
            throw new MeshErrorException(MeshErrorCodes.Internal, "Cannot write file");
        }
        return new { path, saved = true };
    }

    /// <summary>
    /// Resolves <c>path</c> (relative to the session's working directory) to a full path inside it;
    /// with <paramref name="allowEmpty"/> an absent path stands for the root itself. The root
    /// returned ends in exactly one separator, so it never matches a sibling folder as a prefix.
    /// </summary>
    private (string FullPath, string Path, string NormalizedRoot) ResolvePath(JsonElement? @params, bool allowEmpty)
    {
        var sessionId = OptionalString(@params, "sessionId");
        var projectRoot = string.IsNullOrEmpty(sessionId) ? null : _workingDirResolver(sessionId);
        if (string.IsNullOrEmpty(projectRoot))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "No project directory set");
        var normalizedRoot = Path.GetFullPath(projectRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

        var path = OptionalString(@params, "path");
        if (string.IsNullOrEmpty(path))
        {
            if (!allowEmpty)
                throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Missing required parameter: path");
            return (normalizedRoot.TrimEnd(Path.DirectorySeparatorChar), "", normalizedRoot);
        }

        if (Path.IsPathRooted(path))
            throw new MeshErrorException(MeshErrorCodes.AclDenied, "Access denied: absolute paths not allowed");
        if (path.StartsWith(@"\\") || path.StartsWith("//") || path.Contains("::") || path.Contains(@"\\?\"))
            throw new MeshErrorException(MeshErrorCodes.AclDenied, "Access denied: UNC paths and alternate data streams not allowed");
        var segments = path.Split(['/', '\\'], StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length > 20)
            throw new MeshErrorException(MeshErrorCodes.AclDenied, "Access denied: path too deeply nested (max 20 segments)");
        // A segment starting with "-" could be read as a command-line option.
        if (segments.Any(seg => seg == "." || seg == ".." || seg.StartsWith('-')))
            throw new MeshErrorException(MeshErrorCodes.AclDenied, "Access denied: path traversal not allowed");
        if (segments.Any(IsReservedDeviceName))
            throw new MeshErrorException(MeshErrorCodes.AclDenied, "Access denied: reserved device name");
        if (path.Any(c => c < 32 || c == 127) || path.IndexOfAny(['"', '<', '>', '|', '&', '`', '$', ';', '%', '!', '?', '#', ':']) >= 0)
            throw new MeshErrorException(MeshErrorCodes.AclDenied, "Access denied: path contains illegal characters");

        var full = Path.GetFullPath(Path.Combine(normalizedRoot, path));
        if (!full.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            throw new MeshErrorException(MeshErrorCodes.AclDenied, "Access denied: path outside project");
        return (full, path, normalizedRoot);
    }

    /// <summary>Refuses a path that is, or lies under, a symbolic link or junction inside the root.</summary>
    private static void CheckSymlinks(string fullPath, string normalizedRoot)
    {
        var info = new FileInfo(fullPath);
        if (info.LinkTarget != null
            || (Directory.Exists(fullPath) && new DirectoryInfo(fullPath).Attributes.HasFlag(FileAttributes.ReparsePoint)))
            throw new MeshErrorException(MeshErrorCodes.AclDenied, "Access denied: symbolic links not allowed");
        for (var parent = info.Directory;
             parent != null && parent.FullName.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase);
             parent = parent.Parent)
        {
            if (parent.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new MeshErrorException(MeshErrorCodes.AclDenied, "Access denied: path contains junction or symlink");
        }
    }

    /// <summary>CON, PRN, AUX, NUL, COM1-9, LPT1-9, with or without an extension.</summary>
    internal static bool IsReservedDeviceName(string name) =>
        Path.GetFileNameWithoutExtension(name).ToUpperInvariant() is "CON" or "PRN" or "AUX" or "NUL"
            or "COM1" or "COM2" or "COM3" or "COM4" or "COM5" or "COM6" or "COM7" or "COM8" or "COM9"
            or "LPT1" or "LPT2" or "LPT3" or "LPT4" or "LPT5" or "LPT6" or "LPT7" or "LPT8" or "LPT9";

    private static string? OptionalString(JsonElement? @params, string name) =>
        @params is { ValueKind: JsonValueKind.Object } p
        && p.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;

    public void Dispose() { }
}
