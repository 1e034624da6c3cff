namespace QuaraLia.Core.Mesh;

/// <summary>Result of a health check: whether the relay is connected and whether the health request was answered.</summary>
public readonly record struct HealthProbe(bool RelayConnected, bool HealthResponded);
