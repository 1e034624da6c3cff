/*
 * Seals and unseals byte arrays with the Windows DPAPI functions in crypt32. Each method copies
 * the managed input into unmanaged memory and calls the native function. It then copies the native
 * output into a new managed array and frees both buffers in finally blocks. A failed call throws
 * CryptographicException carrying the Win32 error code.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// DPAPI user-scope seal/unseal for secrets at rest, bound to the current user and machine via
/// crypt32. Windows only.
/// </summary>
public static class DpapiCrypto
{
    /// <summary>
    /// Sequential layout mirrors the native blob: a byte count, then a pointer to the bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string? szDataDescr,
        nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, nint ppszDataDescr,
        nint pOptionalEntropy, nint pvReserved, nint pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint hMem);

    public static byte[] Protect(byte[] data)
    {
        // The input buffer comes from AllocHGlobal, so the outer finally frees it with FreeHGlobal
        // whether or not the native call succeeds.
        var input = new DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(data.Length) };
        Marshal.Copy(data, 0, input.pbData, data.Length);
        try
        {
            // No description, no extra entropy and flags 0 are passed. SetLastError = true keeps
            // the error code readable right after the failed call.
            if (!CryptProtectData(ref input, null, nint.Zero, nint.Zero, nint.Zero, 0, out var output))
                throw new CryptographicException($"CryptProtectData failed (Win32 error {Marshal.GetLastWin32Error()}).");
            try
            {
                // The native output is copied out before the inner finally releases it with
                // LocalFree, which is how that memory must be freed.
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally { LocalFree(output.pbData); }
        }
        finally { Marshal.FreeHGlobal(input.pbData); }
    }

    public static byte[] Unprotect(byte[] data)
    {
        var input = new DATA_BLOB { cbData = data.Length, pbData = Marshal.AllocHGlobal(data.Length) };
        Marshal.Copy(data, 0, input.pbData, data.Length);
        try
        {
            // A zero description pointer means no description string comes back that would need
            // freeing.
            if (!CryptUnprotectData(ref input, nint.Zero, nint.Zero, nint.Zero, nint.Zero, 0, out var output))
                throw new CryptographicException($"CryptUnprotectData failed (Win32 error {Marshal.GetLastWin32Error()}).");
            try
            {
                var result = new byte[output.cbData];
                Marshal.Copy(output.pbData, result, 0, output.cbData);
                return result;
            }
            finally { LocalFree(output.pbData); }
        }
        finally { Marshal.FreeHGlobal(input.pbData); }
    }
}
