namespace QuaraLia.Core.Services;

/// <summary>
/// Wraps a stream being uploaded and reports the fraction of <c>totalSize</c> read so far (0 to 1).
/// The inner stream stays open when the wrapper is disposed; its owner disposes it.
/// </summary>
public sealed class ProgressReportingStream(Stream inner, long totalSize, IProgress<double> progress) : Stream
{
    private long _read;

    public override bool CanRead => inner.CanRead;
    public override bool CanSeek => inner.CanSeek;
    public override bool CanWrite => false;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => inner.Position = value; }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var n = inner.Read(buffer, offset, count);
        if (n > 0 && totalSize > 0)
        {
            _read += n;
            progress.Report(Math.Min(1.0, (double)_read / totalSize));
        }
        return n;
    }

    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
