namespace QuaraLia.Core.Infrastructure;

public static partial class FileHelper
{
    /// <summary>
    /// <see cref="AtomicWrite"/> for content produced piecewise: <paramref name="write"/> composes
    /// the text, which then replaces <paramref name="path"/> in one atomic write.
    /// </summary>
    public static void AtomicWriteStreamed(string path, Action<TextWriter> write)
    {
        using var text = new StringWriter();
        write(text);
        AtomicWrite(path, text.ToString());
    }
}
