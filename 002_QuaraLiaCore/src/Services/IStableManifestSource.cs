namespace QuaraLia.Core.Services;

/// <summary>Reads the Stable-channel manifest; null when it cannot be had.</summary>
public interface IStableManifestSource
{
    StableManifest? GetStableManifest();
}
