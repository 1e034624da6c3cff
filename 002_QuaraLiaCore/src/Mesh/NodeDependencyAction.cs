namespace QuaraLia.Core.Mesh;

public enum NodeDependencyAction
{
    Install,
    Update
}
