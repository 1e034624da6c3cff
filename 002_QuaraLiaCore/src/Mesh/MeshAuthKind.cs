namespace QuaraLia.Core.Mesh;

/// <summary>
/// Records how the caller authenticated, which handlers receive through the connection context.
/// </summary>
public enum MeshAuthKind
{
    LoopbackPaired,
    RelayMachine,
    /// <summary>Set on connections whose transport authenticates nothing by itself (the outbound client link).</summary>
    Unspecified,
    /// <summary>A connection to the daemon's loopback-only listener: paired over loopback once authenticated.</summary>
    Normal = LoopbackPaired,
}
