namespace QuaraLia.Services;

/// <summary>What the control-plane probe of the daemon link found.</summary>
public enum HeadlessControlPlaneProbeResult
{
    Healthy,
    NotConnected,
    Unresponsive
}
