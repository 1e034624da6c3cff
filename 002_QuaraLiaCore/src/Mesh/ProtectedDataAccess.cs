using System.Security.Cryptography;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// <see cref="ILocalSecretProtector"/> for Windows runtimes — delegates to
/// <see cref="DpapiCrypto"/>.
/// </summary>
public sealed class DpapiSecretProtector : ILocalSecretProtector
{
    public byte[] Protect(byte[] plain) => DpapiCrypto.Protect(plain);
    public byte[] Unprotect(byte[] cipher) => DpapiCrypto.Unprotect(cipher);
}

/// <summary>
/// Pass-through <see cref="ILocalSecretProtector"/> for non-Windows runtimes; the data is
/// returned unchanged and is <b>not</b> host-bound.
/// </summary>
public sealed class PlainSecretProtector : ILocalSecretProtector
{
    /// <summary>
    /// The same array instance is returned, so callers writing to the result also change the input.
    /// </summary>
    public byte[] Protect(byte[] plain) => plain;
    public byte[] Unprotect(byte[] cipher) => cipher;
}
