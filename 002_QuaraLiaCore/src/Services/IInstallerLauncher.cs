namespace QuaraLia.Core.Services;

/// <summary>Starts the installer detached, so the running process can quit and be replaced.</summary>
public interface IInstallerLauncher
{
    void Launch();
}
