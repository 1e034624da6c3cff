namespace QuaraLia.Core.Mesh;

/// <summary>
/// Records how the caller authenticated, which handlers receive through the connection context.
/// </summary>
public enum MeshAuthKind
{
    LoopbackPaired,
    RelayMachine,
}
