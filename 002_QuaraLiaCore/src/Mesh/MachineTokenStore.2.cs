using System.Security.Cryptography;
using System.Text;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Stores this machine's mesh token in <c>machine-token.bin</c>, sealed by the local secret
/// protector. All file access is serialized by one lock.
/// </summary>
public sealed class MachineTokenStore
{
    private readonly string _dir;
    private readonly ILocalSecretProtector _protector;
    private readonly Lock _lock = new();

    public MachineTokenStore(string meshDataDir, ILocalSecretProtector protector)
    {
        _dir = meshDataDir;
        _protector = protector;
        FilePath = Path.Combine(_dir, "machine-token.bin");
    }

    public string FilePath { get; }

    /// <summary>
    /// Returns the stored token, or <c>null</c> when there is no file or its content is empty,
    /// unreadable or fails to decrypt.
    /// </summary>
    public string? Load()
    {
        lock (_lock)
        {
            if (!File.Exists(FilePath)) return null;
            try
            {
                var sealedBytes = File.ReadAllBytes(FilePath);
                var plain = _protector.Unprotect(sealedBytes);
                // An empty result is logged and treated the same as a missing token.
                if (plain.Length != 0) return Encoding.UTF8.GetString(plain);
                CoreDiagnostics.Log("MESH", "Machine token blob is empty or failed to decrypt.");
            }
            catch (Exception ex) when (ex is IOException or CryptographicException)
            {
                CoreDiagnostics.Log("MESH", $"Machine token unreadable: {ex.Message}");
            }
            return null;
        }
    }

    /// <summary>Seals and atomically writes the token.</summary>
    public void Save(string token)
    {
        lock (_lock)
        {
            Directory.CreateDirectory(_dir);
            // An empty token is sealed and written, but Load will later report it as null.
            FileHelper.AtomicWriteBytes(FilePath, _protector.Protect(Encoding.UTF8.GetBytes(token)));
        }
    }

    /// <summary>Deletes the stored token, if any.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            // Check then delete stay inside the lock so they cannot race with Save or Load in this
            // process.
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }
    }
}
