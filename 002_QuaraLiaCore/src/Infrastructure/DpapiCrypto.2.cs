/*
 * Wraps the Windows DPAPI functions in crypt32 to encrypt and decrypt byte arrays for the current
 * user, with no extra entropy, no prompt and no flags. Each call copies the input into unmanaged
 * memory, passes it to the native function, copies the result back into a managed array and frees
 * both buffers. When the native call reports failure, the method returns an empty array instead.
 */
using System.Runtime.InteropServices;

namespace QuaraLia.Core.Infrastructure;

public static class DpapiCrypto
{
    /// <summary>
    /// Mirrors the native DATA_BLOB layout, a byte count followed by a pointer in that order, so it
    /// can be passed by reference to the crypt32 functions.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(
        ref DATA_BLOB pDataIn,
        string? szDataDescr,
        nint pOptionalEntropy,
        nint pvReserved,
        nint pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(
        ref DATA_BLOB pDataIn,
        nint ppszDataDescr,
        nint pOptionalEntropy,
        nint pvReserved,
        nint pPromptStruct,
        int dwFlags,
        out DATA_BLOB pDataOut);

    /// <summary>
    /// DPAPI hands ownership of its output buffer to the caller, which must release it with
    /// LocalFree.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    /// <summary>
    /// Encrypts data using Windows DPAPI with CurrentUser scope.
    /// Returns empty byte array on failure.
    /// </summary>
    public static byte[] Protect(byte[] data)
    {
        // The native call needs the input in unmanaged memory; that memory is freed in the outer
        // finally whatever the outcome.
        var inBlob = new DATA_BLOB
        {
            cbData = data.Length,
            pbData = Marshal.AllocHGlobal(data.Length)
        };
        Marshal.Copy(data, 0, inBlob.pbData, data.Length);

        try
        {
            // Flags of 0 keep the default user scope, so only the same Windows user can decrypt
            // the result.
            if (!CryptProtectData(ref inBlob, null, nint.Zero, nint.Zero, nint.Zero, 0, out var outBlob))
                return [];

            try
            {
                // The bytes must be copied out before the inner finally frees the native buffer;
                // the managed copy is what the caller keeps.
                var result = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                LocalFree(outBlob.pbData);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
        }
    }

    /// <summary>
    /// Decrypts DPAPI-protected data.
    /// Returns empty byte array on failure (wrong user, corrupted data, etc.).
    /// </summary>
    public static byte[] Unprotect(byte[] data)
    {
        var inBlob = new DATA_BLOB
        {
            cbData = data.Length,
            pbData = Marshal.AllocHGlobal(data.Length)
        };
        Marshal.Copy(data, 0, inBlob.pbData, data.Length);

        try
        {
            // A different user, altered bytes or non-DPAPI input make this return false, which
            // becomes an empty result rather than an exception.
            if (!CryptUnprotectData(ref inBlob, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 0, out var outBlob))
                return [];

            try
            {
                var result = new byte[outBlob.cbData];
                Marshal.Copy(outBlob.pbData, result, 0, outBlob.cbData);
                return result;
            }
            finally
            {
                LocalFree(outBlob.pbData);
            }
        }
        finally
        {
            Marshal.FreeHGlobal(inBlob.pbData);
        }
    }
}
