/*
 * Turns secret strings into Base64 ciphertext and back through one process-wide protector that is
 * created on first use. Text is UTF-8 encoded before protection and decoded after unprotection.
 * Null or empty input maps to an empty string in both directions. The throwing methods log only
 * lengths and exception type names, then wrap any failure in a CryptographicException. The Try
 * variants turn every failure into false with an empty string.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

public partial class SettingsService
{
    // Resolved lazily on first use; tests replace it via SetProtectorForTests. Null means "use the runtime default".
    private static volatile ILocalSecretProtector? _protector;

    /// <summary>
    /// Serializes lazy creation with the test setters, so CreateDefault runs at most once between
    /// resets.
    /// </summary>
    private static readonly object _protectorLock = new();

    private static ILocalSecretProtector Protector
    {
        get
        {
            // The volatile field is read once into a local, so the null check and the return see
            // the same instance. After creation, this fast path skips the lock.
            var current = _protector;
            if (current != null) return current;
            lock (_protectorLock)
            {
                // Checks again under the lock, because another thread may have created the
                // protector between the first check and taking the lock.
                return _protector ?? (_protector = LocalSecretProtector.CreateDefault());
            }
        }
    }

    internal static void SetProtectorForTests(ILocalSecretProtector p)
    {
        lock (_protectorLock)
        {
            _protector = p;
        }
    }

    internal static void ResetProtectorForTests()
    {
        lock (_protectorLock)
        {
            _protector = null;
        }
    }

    public static string Protect(string plainText)
    {
        // Returning "" without calling the protector keeps the round trip intact, since
        // Unprotect("") also yields "".
        if (string.IsNullOrEmpty(plainText)) return "";
        try
        {
            var bytes = Encoding.UTF8.GetBytes(plainText);
            return Convert.ToBase64String(Protector.Protect(bytes));
        }
        catch (Exception ex)
        {
            // No plaintext in the log.
            CoreDiagnostics.Log("DPAPI_PROTECT_FAIL", $"len={plainText.Length} ex={ex.GetType().Name}");
            // Callers always see CryptographicException, with the original failure kept as the
            // inner exception.
            throw new CryptographicException("Failed to protect secret value.", ex);
        }
    }

    public static bool TryProtect(string plainText, out string protectedValue)
    {
        try
        {
            // A null or empty input returns true with "" because Protect short-circuits.
            protectedValue = Protect(plainText);
            return true;
        }
        catch
        {
            protectedValue = "";
            return false;
        }
    }

    public static string Unprotect(string protected64)
    {
        if (string.IsNullOrEmpty(protected64)) return "";
        byte[]? cipher = null;
        try
        {
            // If the Base64 decoding fails, cipher stays null, so the catch skips the
            // platform-specific message and throws the generic one.
            cipher = Convert.FromBase64String(protected64);
            var plain = Protector.Unprotect(cipher);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex)
        {
            // No plaintext in the log.
            CoreDiagnostics.Log("DPAPI_UNPROTECT_FAIL", $"len={protected64.Length} ex={ex.GetType().Name}");
            // Generic, platform-accurate message — no cipher/plaintext in the exception.
            if (!OperatingSystem.IsWindows() && cipher != null &&
                !AesGcmLocalSecretProtector.IsEnvelope(cipher))
                throw new CryptographicException(
                    "Cannot decrypt this secret on this platform: it was DPAPI-protected on Windows and this is a non-Windows host (foreign blob). Re-authenticate / re-enter the secret on this device.",
                    ex);
            // Reached on Windows, for undecodable Base64, or for data that is a recognized
            // envelope but still fails to decrypt.
            throw new CryptographicException(
                "Failed to decrypt protected value (corrupt, wrong key, or a different user/machine).",
                ex);
        }
    }

    public static bool TryUnprotect(string protected64, out string plain)
    {
        try
        {
            // Any exception, including invalid Base64, becomes false with an empty output.
            plain = Unprotect(protected64);
            return true;
        }
        catch { plain = ""; return false; }
    }

}
