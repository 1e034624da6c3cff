/*
 * Keeps one pairing token per mesh data directory, cached in memory and stored encrypted through
 * the given protector in pairing-token.bin. GetOrCreate loads or mints the token under a lock, and
 * Validate compares a presented token against it.
 */
using System.Security.Cryptography;
using System.Text;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

public sealed class PairingTokenStore
{
    private readonly string _path;
    private readonly ILocalSecretProtector _protector;
    private readonly System.Threading.Lock _lock = new();
    /// <summary>
    /// Once this is set, later calls return it without touching disk, which is why a re-mint can
    /// happen at most once per process.
    /// </summary>
    private string? _token;

    public PairingTokenStore(string meshDataDir, ILocalSecretProtector protector)
    {
        _path = meshDataDir;
        _protector = protector;
        FilePath = Path.Combine(_path, "pairing-token.bin");
    }

    public string FilePath { get; }

    /// <summary>
    /// Loads or mints the pairing token. Returns (token, isNewlyMinted). A re-mint (undecryptable
    /// blob) happens at most once per process; the caller should surface a "re-pair existing
    /// clients" notice when <c>isNewlyMinted</c> is true and the previous file existed.
    /// </summary>
    public (string Token, bool IsNewlyMinted) GetOrCreate()
    {
        using var _ = _lock.EnterScope();
        if (_token != null) return (_token, false);
        if (File.Exists(FilePath))
        {
            var blob = File.ReadAllBytes(FilePath);
            try
            {
                var plain = _protector.Unprotect(blob);
                // A zero-length decryption result is treated the same as a decryption failure and
                // leads to a new token.
                if (plain.Length > 0)
                {
                    _token = Encoding.UTF8.GetString(plain);
                    return (_token, false);
                }
                CoreDiagnostics.Log("MESH", "Pairing token blob is empty or failed to decrypt.");
            }
            catch (CryptographicException ex)
            {
                CoreDiagnostics.Log("MESH", "Pairing token undecryptable: " + ex.Message);
            }
            CoreDiagnostics.Log("MESH", "Pairing token re-minted; existing clients need re-pairing.");
        }

        // The token is 32 random bytes written as 64 lowercase hex characters, and any old file is
        // overwritten.
        _token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        Directory.CreateDirectory(_path);
        FileHelper.AtomicWriteBytes(FilePath, _protector.Protect(Encoding.UTF8.GetBytes(_token)));
        return (_token, true);
    }

    public bool Validate(string presented)
    {
        if (string.IsNullOrEmpty(presented)) return false;
        // Calling Validate before GetOrCreate mints and persists a token as a side effect.
        var (token, _) = GetOrCreate();
        var a = Encoding.UTF8.GetBytes(presented);
        var b = Encoding.UTF8.GetBytes(token);
        // FixedTimeEquals returns false when the lengths differ, and otherwise compares without
        // stopping at the first differing byte.
        return CryptographicOperations.FixedTimeEquals(a, b);
    }
}
