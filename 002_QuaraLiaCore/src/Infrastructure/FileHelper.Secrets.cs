namespace QuaraLia.Core.Infrastructure;

/// <summary>Writes and guards files that hold secrets (tokens, key blobs): owner-only on Unix.</summary>
public static partial class FileHelper
{
    private const UnixFileMode OwnerOnly = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    /// <summary>
    /// <see cref="AtomicWriteBytes"/> for a secret: the temp file is created owner-only on Unix, so
    /// the secret is never readable by others, not even between the write and the rename.
    /// </summary>
    public static void AtomicWriteSecretBytes(string path, byte[] data) => AtomicWriteBytes(path, data, OwnerOnly);

    /// <summary>
    /// Narrows an existing secret file to owner read/write on Unix (Windows relies on the user
    /// profile's ACL). False when the mode could not be set; never throws.
    /// </summary>
    public static bool TryRestrictSecretToOwner(string path)
    {
        if (OperatingSystem.IsWindows()) return true;
        try
        {
            File.SetUnixFileMode(path, OwnerOnly);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            CoreDiagnostics.Log("SECRETS", $"Could not restrict {Path.GetFileName(path)} to its owner: {ex.Message}");
            return false;
        }
    }
}
