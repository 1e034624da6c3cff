namespace QuaraLia.Core.Abstractions;

public interface IVersionPickerLauncher
{
    bool Launch(VersionPickerLaunchRequest? request);
}
