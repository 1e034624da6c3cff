/*
 * Encrypts and decrypts small secrets with AES-GCM under a single 32-byte key that is read from
 * the key file, or created there on first use. Protect and Unprotect both get the key through
 * EnsureKey, which loads it once under a lock and caches it in _key. Dispose zeroes and drops that
 * cache, so a later call reloads the key from disk. Protected output is a self-describing
 * envelope: Magic, a fresh random nonce, the ciphertext and the authentication tag, in that order.
 */
using System.Security.Cryptography;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Cross-platform local secret protection: one 32-byte AES key per
/// install, kept in the key file whose path is given to the constructor.
/// Used on non-Windows where DPAPI is unavailable.
/// </summary>
public sealed class AesGcmLocalSecretProtector : ILocalSecretProtector, IDisposable
{
    /// <summary>
    /// Leading marker of every envelope, whose last byte serves as a format version; IsEnvelope and
    /// Unprotect both compare all four bytes.
    /// </summary>
    private static readonly byte[] Magic = { (byte)'I', (byte)'M', (byte)'L', 0x01 };
    private const int MagicLen = 4;
    private const int NonceLen = 12;
    private const int TagLen = 16;
    private const int KeyLen = 32;

    private readonly string _keyFilePath;
    private readonly System.Threading.Lock _lock = new();
    private byte[]? _key;

    public AesGcmLocalSecretProtector(string keyFilePath) => _keyFilePath = keyFilePath;

    /// <summary>
    /// Checks only length and marker, not the tag: a blob of at least 32 bytes (4 + 12 + 16) that
    /// starts with Magic passes even if decryption would later fail.
    /// </summary>
    public static bool IsEnvelope(byte[] blob) => blob.Length >= MagicLen + NonceLen + TagLen && blob.AsSpan(0, MagicLen).SequenceEqual(Magic);

    public byte[] Protect(byte[] plain)
    {
        var key = EnsureKey();
        // A new random nonce on every call keeps nonces from repeating under the long-lived key.
        var nonce = RandomNumberGenerator.GetBytes(NonceLen);
        var cipher = new byte[plain.Length];
        var tag = new byte[TagLen];
        using (var g = new AesGcm(key, TagLen))
        {
            g.Encrypt(nonce, plain, cipher, tag);
        }
        // The envelope is the plaintext length plus 32 bytes, so a 10-byte secret becomes 42
        // bytes.
        var sealed_ = new byte[MagicLen + NonceLen + plain.Length + TagLen];
        Buffer.BlockCopy(Magic, 0, sealed_, 0, MagicLen);
        Buffer.BlockCopy(nonce, 0, sealed_, MagicLen, NonceLen);
        Buffer.BlockCopy(cipher, 0, sealed_, MagicLen + NonceLen, cipher.Length);
        Buffer.BlockCopy(tag, 0, sealed_, MagicLen + NonceLen + cipher.Length, TagLen);
        return sealed_;
    }

    public byte[] Unprotect(byte[] cipher)
    {
        if (cipher.Length < MagicLen + NonceLen + TagLen)
            throw new CryptographicException("AES-GCM envelope is too short.");
        for (var i = 0; i < MagicLen; i++)
            if (cipher[i] != Magic[i]) throw new CryptographicException("AES-GCM envelope magic/version mismatch (not an IML\\x01 blob).");
        var key = EnsureKey();
        // The ciphertext is whatever lies between nonce and tag, so a 42-byte envelope yields 10
        // bytes.
        var ctxLen = cipher.Length - MagicLen - NonceLen - TagLen;
        var nonce = new byte[NonceLen];
        var ct = new byte[ctxLen];
        var tag = new byte[TagLen];
        Buffer.BlockCopy(cipher, MagicLen, nonce, 0, NonceLen);
        Buffer.BlockCopy(cipher, MagicLen + NonceLen, ct, 0, ctxLen);
        Buffer.BlockCopy(cipher, MagicLen + NonceLen + ctxLen, tag, 0, TagLen);
        var plain = new byte[ctxLen];
        using (var g = new AesGcm(key, TagLen))
        {
            // Throws a CryptographicException when the tag does not match, for example after
            // tampering or under another key, so no unauthenticated plaintext is returned.
            g.Decrypt(nonce, ct, tag, plain);
        }
        return plain;
    }

    private byte[] EnsureKey()
    {
        using var _ = _lock.EnterScope();
        if (_key != null) return _key;
        if (File.Exists(_keyFilePath))
        {
            var existing = File.ReadAllBytes(_keyFilePath);
            // A key file of any other length is rejected rather than replaced, because replacing
            // it would leave earlier envelopes undecryptable.
            if (existing.Length != KeyLen)
                throw new CryptographicException($"Local at-rest key file has unexpected length {existing.Length} (expected {KeyLen}).");
            _key = existing;
            return _key;
        }
        var fresh = RandomNumberGenerator.GetBytes(KeyLen);
        if (!OperatingSystem.IsWindows())
        {
            var keyDir = Path.GetDirectoryName(_keyFilePath);
            if (!string.IsNullOrEmpty(keyDir))
            {
                Directory.CreateDirectory(keyDir);
                // Restricts the key directory to its owner (0700) before the key is written into
                // it.
                File.SetUnixFileMode(keyDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
        }
        FileHelper.AtomicWriteBytes(_keyFilePath, fresh);
        if (!OperatingSystem.IsWindows())
        {
            // 0600: owner read/write only.
            File.SetUnixFileMode(_keyFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        _key = fresh;
        return _key;
    }

    public void Dispose()
    {
        using var _ = _lock.EnterScope();
        if (_key != null)
        {
            // Overwrites the key bytes in place before dropping the reference, so the next Protect
            // or Unprotect reads the key file again.
            CryptographicOperations.ZeroMemory(_key);
            _key = null;
        }
    }
}
