/*
 * Rewrites a secret file that still holds an unencrypted token into an AES-GCM envelope, in place.
 * TryMigrate proceeds only when the protector is the AES-GCM one, the bytes are non-empty and not
 * already an envelope, and they decode as strict UTF-8 text of plausible token length with no
 * control characters. A caller may also pass a shape check such as IsPairingTokenShape. On success
 * the original bytes are protected, written atomically and the decoded token is returned.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh
{
    internal static class LegacyPlaintextTokenMigration
    {
        /// <summary>
        /// The second argument makes malformed UTF-8 throw DecoderFallbackException instead of
        /// decoding to replacement characters, which LooksLikeLegacyToken treats as a refusal.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
        private const int MinTokenChars = 16;
        private const int MaxTokenChars = 8192;

        /// <summary>
        /// Every refusal returns false with token empty and the file untouched; only a failed
        /// protect throws.
        /// </summary>
        public static bool TryMigrate(string filePath, byte[] cipher,
            ILocalSecretProtector protector, out string token,
            Func<string, bool>? shape = null)
        {
            token = string.Empty;
            if (!(protector is AesGcmLocalSecretProtector))
            {
                return false;
            }
            if (AesGcmLocalSecretProtector.IsEnvelope(cipher))
            {
                return false;
            }
            if (cipher.Length == 0)
            {
                return false;
            }
            string candidate;
            if (!LooksLikeLegacyToken(cipher, out candidate)
                || (shape != null && !shape(candidate)))
            {
                CoreDiagnostics.Log("MESH", "Refusing to migrate " + Path.GetFileName(filePath)
                    + ": the undecryptable blob does not look like a legacy plaintext token "
                    + "(not valid UTF-8 text of plausible token shape); leaving it untouched.");
                return false;
            }
            // The original bytes are protected, not a re-encoding of the candidate, so the
            // envelope decrypts to exactly what was on disk.
            var protectedBlob = protector.Protect(cipher);
            if (protectedBlob.Length == 0)
            {
                // Throwing instead of returning false keeps an empty blob from ever overwriting
                // the file.
                throw new CryptographicException(
                    "Failed to protect the migrated legacy plaintext token; "
                    + "refusing to persist an empty blob.");
            }
            FileHelper.AtomicWriteSecretBytes(filePath, protectedBlob);
            token = candidate;
            CoreDiagnostics.Log("MESH", "Migrated a legacy plaintext token to an AES-GCM envelope in place ("
                + Path.GetFileName(filePath) + "); no plaintext copy retained.");
            return true;
        }

        /// <summary>
        /// The pairing-token shape: exactly 64 lowercase hexadecimal characters.
        /// </summary>
        public static bool IsPairingTokenShape(string candidate)
        {
            if (candidate.Length != 64)
            {
                return false;
            }
            foreach (var c in candidate)
            {
                // Uppercase hex is rejected, so a candidate containing "A" fails.
                var hex = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f');
                if (!hex)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool LooksLikeLegacyToken(byte[] blob, out string candidate)
        {
            candidate = string.Empty;
            try
            {
                candidate = StrictUtf8.GetString(blob);
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
            var length = candidate.Length;
            // Length is counted in UTF-16 chars; 16 through 8192 inclusive pass.
            if (length < MinTokenChars || length > MaxTokenChars)
            {
                candidate = string.Empty;
                return false;
            }
            foreach (var ch in candidate)
            {
                // A trailing newline or tab counts as a control character, so such a file is
                // refused.
                if (char.IsControl(ch))
                {
                    candidate = string.Empty;
                    return false;
                }
            }
            return true;
        }
    }
}
