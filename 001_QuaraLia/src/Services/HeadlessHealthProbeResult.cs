namespace QuaraLia.Services;

/// <summary>What the daemon's /health probe answered.</summary>
public enum HeadlessHealthProbeResult
{
    Healthy,
    Timeout,
    Refused
}
