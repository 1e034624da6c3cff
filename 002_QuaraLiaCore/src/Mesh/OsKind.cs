namespace QuaraLia.Core.Mesh;

public enum OsKind
{
    Windows,
    Linux,
    Mac
}
