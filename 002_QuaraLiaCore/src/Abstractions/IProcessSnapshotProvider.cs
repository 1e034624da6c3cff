namespace QuaraLia.Core.Abstractions;

public interface IProcessSnapshotProvider
{
    ProcessSnapshot Capture();
}
