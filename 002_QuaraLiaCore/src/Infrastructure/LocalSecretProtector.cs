/*
 * Picks the at-rest protector for the platform: DPAPI on Windows, otherwise AES-GCM with a key
 * file at the given path or at a default under the user's application data folder.
 */
using System.Runtime.InteropServices;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Infrastructure;

public static class LocalSecretProtector
{
    public static ILocalSecretProtector CreateDefault(string? keyPath = null)
    {
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return new QuaraLia.Core.Mesh.DpapiSecretProtector();
        return new AesGcmLocalSecretProtector(keyPath ?? DefaultKeyPath());
    }

    private static string DefaultKeyPath()
    {
        var dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        return Path.Combine(dir, "QuaraLia", "keys", "local-at-rest.key");
    }
}
