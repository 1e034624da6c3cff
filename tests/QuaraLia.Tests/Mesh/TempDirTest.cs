namespace QuaraLia.Tests.Mesh;

/// <summary>A fresh temp folder per test, deleted afterwards.</summary>
public abstract class TempDirTest : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("quaralia-mesh-").FullName;

    public void Dispose() => Directory.Delete(Dir, recursive: true);
}
