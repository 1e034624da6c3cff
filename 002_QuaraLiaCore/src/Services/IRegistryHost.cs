namespace QuaraLia.Core.Services;

/// <summary>Reads and writes a registry key's default value (HKCU), so tests need no registry.</summary>
public interface IRegistryHost
{
    void SetDefaultValue(string keyPath, string value);
    string? ReadDefaultValue(string keyPath);
}
