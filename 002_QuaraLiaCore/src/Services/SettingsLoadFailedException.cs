namespace QuaraLia.Core.Services;

/// <summary>
/// settings.json exists but could not be loaded; a report built from defaults would misstate the
/// configuration, so it is refused.
/// </summary>
public sealed class SettingsLoadFailedException : Exception
{
    public SettingsLoadFailedException(string message) : base(message) { }
}
