using Renci.SshNet;

namespace QuaraLia.Core.Services;

/// <summary>
/// A read stream over a remote file that owns the SFTP client (and its key file) it came from:
/// disposing the stream closes the file, then the client, then the key file.
/// </summary>
public sealed class SftpDownloadStream(Stream inner, SftpClient client, PrivateKeyFile? keyFile) : Stream
{
    public override bool CanRead => inner.CanRead;
    public override bool CanSeek => inner.CanSeek;
    public override bool CanWrite => false;
    public override long Length => inner.Length;
    public override long Position { get => inner.Position; set => inner.Position = value; }

    public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        inner.ReadAsync(buffer, offset, count, cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
    public override void Flush() { }
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            inner.Dispose();
            client.Dispose();
            keyFile?.Dispose();
        }
        base.Dispose(disposing);
    }
}
