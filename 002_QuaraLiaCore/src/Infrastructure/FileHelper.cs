namespace QuaraLia.Core.Infrastructure;

public static partial class FileHelper
{
    /// <summary>
    /// Formats a byte count as a human-readable size string (e.g. "42 B", "3.1 KiB", "12.4 MiB").
    /// </summary>
    public static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:F1} KiB",
        < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MiB",
        _ => $"{bytes / (1024.0 * 1024 * 1024):F1} GiB"
    };

    /// <summary>
    /// Atomically writes bytes to path: temp file + flush-to-disk + rename.
    /// Used for binary payloads such as pairing-token blobs.
    /// Creates directories as needed.
    /// </summary>
    public static void AtomicWriteBytes(string path, byte[] data, UnixFileMode? unixCreateMode = null)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // The temp file sits next to the target, so the rename stays on one volume; the GUID keeps
        // concurrent writers from colliding.
        var tempPath = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            // On Unix the temp file can be created with a narrower mode (a secret's, owner-only).
            var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, Share = FileShare.None };
            if (unixCreateMode is { } mode && !OperatingSystem.IsWindows()) options.UnixCreateMode = mode;
            using (var fs = new FileStream(tempPath, options))
            {
                fs.Write(data, 0, data.Length);
                // Data is forced to disk before the rename, so the final path never points at a
                // partly written file.
                fs.Flush(flushToDisk: true);
            }
            // Replaces any existing file in one step; readers see either the old or the new
            // content.
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            // Cleanup is best effort; the original exception is rethrown either way.
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Atomically writes text content to a file via temp-file + rename.
    /// Creates directories as needed.
    /// </summary>
    public static void AtomicWrite(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
            Directory.CreateDirectory(dir);

        var tempPath = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            // Explicit flushToDisk fsync before rename so a crash mid-write
            // can't leave a truncated file at the final path.
            using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.None))
            using (var writer = new StreamWriter(fs))
            {
                writer.Write(content);
                // The writer must flush its buffer into the stream before the stream is forced to
                // disk.
                writer.Flush();
                fs.Flush(flushToDisk: true);
            }
            File.Move(tempPath, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(tempPath); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Deletes the <c>{path}.{guid}.tmp</c> files a crashed <see cref="AtomicWrite"/> left next to
    /// <paramref name="path"/>. Best effort: a temp that cannot be deleted is left for the next sweep.
    /// </summary>
    public static void SweepAbandonedTemps(string path)
    {
        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        foreach (var temp in Directory.EnumerateFiles(dir, Path.GetFileName(path) + ".*.tmp"))
        {
            try { File.Delete(temp); } catch { }
        }
    }
}
