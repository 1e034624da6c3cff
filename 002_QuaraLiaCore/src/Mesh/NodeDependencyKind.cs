namespace QuaraLia.Core.Mesh;

public enum NodeDependencyKind
{
    ClaudeCli
}
