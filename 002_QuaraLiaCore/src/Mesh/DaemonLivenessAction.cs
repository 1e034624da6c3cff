namespace QuaraLia.Core.Mesh;

public enum DaemonLivenessAction
{
    None,
    SelfTerminate
}
