namespace QuaraLia.Core.Infrastructure;

/// <summary>Atomic writes of text that a caller produces piece by piece.</summary>
public static partial class FileHelper
{
    /// <summary>
    /// Collects what <paramref name="write"/> writes and stores it with <see cref="AtomicWrite"/>;
    /// if <paramref name="write"/> throws, the file is left as it was.
    /// </summary>
    public static void AtomicWriteStreamed(string path, Action<TextWriter> write)
    {
        using var buffer = new StringWriter();
        write(buffer);
        AtomicWrite(path, buffer.ToString());
    }
}
