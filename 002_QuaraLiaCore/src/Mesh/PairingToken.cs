using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// At-rest protector for mesh secrets (pairing token, relay machine key). On Windows this is
/// DPAPI-per-user (<see cref="DpapiSecretProtector"/>); on Linux/macOS there is no DPAPI, so the
/// platform service uses <see cref="Infrastructure.AesGcmLocalSecretProtector"/> — a per-user random master key
/// (<c>keys/local-at-rest.key</c>, mode 0600) sealing AES-256-GCM blobs. <see cref="PlainSecretProtector"/>
/// remains for contexts where the local account boundary is the protection (and for tests).
/// </summary>
public sealed class DpapiSecretProtector : ILocalSecretProtector
{
    public byte[] Protect(byte[] plain) => Infrastructure.DpapiCrypto.Protect(plain);
    public byte[] Unprotect(byte[] cipher) => Infrastructure.DpapiCrypto.Unprotect(cipher);
}

public sealed class PlainSecretProtector : ILocalSecretProtector
{
    /// <summary>
    /// This returns a copy, so clearing either buffer afterwards never alters the other.
    /// </summary>
    public byte[] Protect(byte[] plain) => (byte[])plain.Clone();
    public byte[] Unprotect(byte[] cipher) => (byte[])cipher.Clone();
}

/// <summary>
/// The client pairing token: 32 random bytes (hex-encoded), generated on first use, stored
/// next to the engine data, never logged. Treat it like a password. Held in memory after load;
/// <see cref="GetOrCreate"/> never returns the stored blob without first decrypting it with the supplied protector.
/// </summary>
public sealed class PairingTokenStore
{
    private readonly string _dir;
    private readonly ILocalSecretProtector _protector;
    private readonly System.Threading.Lock _lock = new();
    private string? _token;

    public PairingTokenStore(string meshDataDir, ILocalSecretProtector protector)
    {
        _dir = meshDataDir;
        _protector = protector;
        FilePath = Path.Combine(_dir, "pairing-token.bin");
    }

    public string FilePath { get; }

    /// <summary>Return the existing client pairing token, or mint and persist a new one. The second
    /// member is <c>true</c> when this call just created it — useful for a one-time
    /// "share this code once" UX.</summary>
    public (string Token, bool NewlyCreated) GetOrCreate()
    {
        lock (_lock)
        {
            // The token is cached after first success, so later changes to the file are not seen
            // by this instance.
            if (_token is not null) return (_token, false);

            if (File.Exists(FilePath))
            {
                // Permissions on an existing file are narrowed before it is read, in case it was
                // created or copied with wider access.
                Infrastructure.FileHelper.TryRestrictSecretToOwner(FilePath);
                var blob = File.ReadAllBytes(FilePath);
                try
                {
                    var plain = _protector.Unprotect(blob);
                    // An empty plaintext is never accepted, since Validate would compare against
                    // it. It falls through to re-minting instead.
                    if (plain.Length > 0)
                    {
                        _token = Encoding.UTF8.GetString(plain);
                        return (_token, false);
                    }
                    // Decrypt returned an empty payload — do not treat it as the token. Re-mint below.
                    CoreDiagnostics.Log("MESH", "Pairing token blob is empty or failed to decrypt.");
                }
                catch (CryptographicException ex)
                {
                    // A legacy plaintext token migrates losslessly. Anything else is re-minted, but an
                    // undecryptable AES-GCM envelope is preserved first so it can be recovered with the key later.
                    if (LegacyPlaintextTokenMigration.TryMigrate(FilePath, blob, _protector, out var legacyToken, LegacyPlaintextTokenMigration.IsPairingTokenShape) && legacyToken.Length > 0)
                    {
                        // Only blobs matching the pairing-token shape migrate. An empty migrated
                        // token is rejected, as an empty decrypt is.
                        _token = legacyToken;
                        return (_token, false);
                    }
                    CoreDiagnostics.Log("MESH", Infrastructure.AesGcmLocalSecretProtector.IsEnvelope(blob)
                        ? "Pairing token is an undecryptable AES-GCM envelope — wrong key or tampered: " + ex.Message
                        : "Pairing token undecryptable (not a migratable legacy plaintext): " + ex.Message);
                    // This must happen before the fresh token overwrites FilePath below.
                    PreserveUndecryptableEnvelope(blob);
                }
                // This is reached both for an empty decrypt and for a blob that could be neither
                // decrypted nor migrated.
                CoreDiagnostics.Log("MESH", "Pairing token RE-MINTED — every previously paired client (PWA, browser extension) must pair again. If the at-rest key was lost or restored out of sync with the token file, restoring keys/local-at-rest.key alongside mesh/ would have avoided this.");
            }

            // 32 random bytes become 64 lowercase hex characters.
            var freshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            Directory.CreateDirectory(_dir);
            var cipher = _protector.Protect(Encoding.UTF8.GetBytes(freshToken));
            // An empty blob would fail the length check on every later load and force a re-mint
            // each time, so it throws instead.
            if (cipher.Length == 0)
                throw new CryptographicException("Failed to protect the pairing token (DPAPI unavailable?); refusing to persist an empty blob.");
            Infrastructure.FileHelper.AtomicWriteSecretBytes(FilePath, cipher);
            // The cache is set only after the write succeeds, so a failed write leaves nothing in
            // memory and the next call retries.
            _token = freshToken;
            return (_token, true);
        }
    }

    /// <summary>Copy an undecryptable AES-GCM envelope to the first free sibling slot
    /// (<c>pairing-token.bin.undecryptable</c>, then numbered) before re-minting, so the ciphertext survives for
    /// manual key recovery instead of being overwritten. Envelope-only: a non-envelope blob is skipped. The slot
    /// walk stops at the first free name and is bounded; when every slot is taken the copy is skipped.
    /// Best-effort: a copy failure logs and re-minting proceeds.</summary>
    private void PreserveUndecryptableEnvelope(byte[] cipher)
    {
        if (!Infrastructure.AesGcmLocalSecretProtector.IsEnvelope(cipher)) return;
        try
        {
            // This gives 20 names: ".undecryptable", then ".undecryptable.1" through
            // ".undecryptable.19".
            const int cap = 20;
            string? slot = null;
            for (var n = 0; n < cap; n++)
            {
                var candidate = FilePath + (n == 0 ? ".undecryptable" : $".undecryptable.{n}");
                if (!File.Exists(candidate)) { slot = candidate; break; }
            }
            if (slot is null)
            {
                CoreDiagnostics.Log("MESH", "Not preserving the undecryptable pairing blob: every *.undecryptable slot is taken. Clear the old ones once re-pairing is done.");
                return;
            }
            File.WriteAllBytes(slot, cipher);
            Infrastructure.FileHelper.TryRestrictSecretToOwner(slot);
            CoreDiagnostics.Log("MESH", "Kept the undecryptable envelope at " + Path.GetFileName(slot) + " (ciphertext only) in case the at-rest key is recovered later; delete it once re-pairing is done.");
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("MESH", "Could not preserve the undecryptable pairing blob: " + ex.Message);
        }
    }

    /// <summary>Constant-time compare a presented code against the pairing token (mint on
    /// first ask). Returns false for null/empty input without touching the file.</summary>
    public bool Validate(string? presented)
    {
        // The check comes before GetOrCreate so an empty code never mints a token.
        if (string.IsNullOrEmpty(presented)) return false;
        var (current, _) = GetOrCreate();
        // Run time depends on the byte lengths, not on where the contents first differ.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(presented),
            Encoding.UTF8.GetBytes(current));
    }
}
