using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Persists the transport material for the long-lived machine channel (docs/MESH.md §Machine):
/// the provider-issued OPAQUE machine token (<c>channel_token</c> from
/// <c>/machine/enroll</c>) is the login/persistent credential — the connect
/// handshake authenticates with it (<c>MachineTokenAuth</c>) and resumes it via
/// <c>/machine/resume</c>.
///
/// This is a plain credential STORE: it never decides what happens after an auth
/// rejection (that is <see cref="MachineClient.ConnectAsync"/>'s single policy —
/// resume ONLY on a transport failure, wipe+re-enroll on machine_not_found/revoked/
/// invalid_token/not_owned).
///
/// At rest the token is sealed by an <see cref="ILocalSecretProtector"/>. A tampered /
/// truncated blob is treated as a normal "no token" read — never an exception the
/// caller must catch: an auth rejection must trigger re-enroll, not service failure.
/// </summary>
public sealed class MachineTokenStore
{
    /// <summary>
    /// One lock serializes Load, Save and Clear for this instance only. Other instances or
    /// processes using the same file are not coordinated by it.
    /// </summary>
    private readonly object _lock = new();
    private readonly string _filePath;
    private readonly ILocalSecretProtector _protector;

    /// <summary>Store rooted at <paramref name="meshDataDir"/> (the mesh data directory).</summary>
    public MachineTokenStore(string meshDataDir, ILocalSecretProtector protector)
    {
        // The file name is fixed, so every store rooted at the same directory reads and writes the
        // same blob.
        _filePath = Path.Combine(meshDataDir, "machine-token.bin");
        _protector = protector;
    }

    /// <summary>Absolute path of the protected blob.</summary>
    public string FilePath => _filePath;

    /// <summary>
    /// The stored transport token, or null when absent / unreadable / not decryptable.
    /// </summary>
    public string? Load()
    {
        lock (_lock)
        {
            if (!File.Exists(_filePath)) return null;
            try
            {
                // Owner-only permissions are reapplied on every load, before the bytes are read.
                FileHelper.TryRestrictSecretToOwner(_filePath);
                byte[] stored = File.ReadAllBytes(_filePath);
                try
                {
                    byte[] plain = _protector.Unprotect(stored);
                    // Empty plaintext is logged and falls through to null, the same as a missing
                    // token.
                    if (plain.Length == 0)
                        CoreDiagnostics.Log("MESH", "Machine token blob is empty or failed to decrypt.");
                    else
                        return Encoding.UTF8.GetString(plain);
                }
                catch (CryptographicException ex)
                {
                    // Not one of our envelopes: it may be a token written in plaintext by an older
                    // release. Migrate it under the current protector; if it is neither, it is a
                    // wrong-key / tampered envelope and the caller falls back to re-enroll.
                    if (LegacyPlaintextTokenMigration.TryMigrate(_filePath, stored, _protector,
                            out var recovered) && recovered.Length > 0)
                        return recovered;

                    // Reached only when migration failed or recovered an empty token.
                    CoreDiagnostics.Log("MESH", "Machine token is an undecryptable envelope — wrong key or tampered: " + ex.Message);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
            {
                // Unreadable/missing-permission store: treated as "no token" (re-enroll),
                // never an exception — the caller's single policy decides.
                CoreDiagnostics.Log("MESH", "Machine token unreadable: " + ex.Message);
            }
            // Every failure path ends here, so callers only ever see null and never an exception.
            return null;
        }
    }

    /// <summary>Persist <paramref name="token"/> encrypted at rest (atomic write).</summary>
    public void Save(string token)
    {
        lock (_lock)
        {
            // The directory is created first so that the first save into a fresh data directory
            // succeeds.
            Directory.CreateDirectory(_mdir());
            byte[] sealedBlob = _protector.Protect(Encoding.UTF8.GetBytes(token));
            // Never a silent no-op: if protection could not produce bytes (DPAPI unavailable),
            // an empty file would look like a saved token — and worse, wiping it on an auth
            // rejection could loop re-enroll↔wipe forever.
            if (sealedBlob.Length == 0)
                throw new CryptographicException("Failed to protect the machine token (DPAPI unavailable?); refusing to persist an empty blob.");
            // The file is written only after sealing succeeded. A failed Protect throws above and
            // leaves any previous blob untouched.
            FileHelper.AtomicWriteSecretBytes(_filePath, sealedBlob);
        }
    }

    /// <summary>Remove the stored token (machine_not_found / machine_revoked / invalid_token / not_owned → wipe + re-enroll).</summary>
    public void Clear()
    {
        lock (_lock)
        {
            // A missing file is not an error, so clearing twice is harmless.
            if (File.Exists(_filePath)) File.Delete(_filePath);
        }
    }

    /// <summary>
    /// The path always comes from Path.Combine with a directory, so it has a parent.
    /// </summary>
    private string _mdir() => Path.GetDirectoryName(_filePath)!;
}
