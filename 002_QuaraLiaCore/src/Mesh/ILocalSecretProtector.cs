namespace QuaraLia.Core.Mesh;

/// <summary>
/// Seam over OS DPAPI (ProtectedData) — keeps Core free of the Windows-only
/// protector and lets tests swap a fake.
/// </summary>
public interface ILocalSecretProtector
{
    /// <summary>Encrypt secret bytes (CurrentUser scope). Throws if unprotectable.</summary>
    byte[] Protect(byte[] plain);

    /// <summary>Decrypt bytes produced by <see cref="Protect"/>. Throws on corruption.</summary>
    byte[] Unprotect(byte[] cipher);
}
