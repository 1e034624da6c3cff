namespace QuaraLia.Core.Mesh;

public enum HostUsageWindow
{
    Session,
    Weekly,
    Daily
}
