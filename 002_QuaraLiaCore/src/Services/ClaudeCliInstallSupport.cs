namespace QuaraLia.Core.Services;

/// <summary>
/// Shared pieces for launching installer processes detached from the running app.
/// </summary>
public static class ClaudeCliInstallSupport
{
    /// <summary>
    /// A working directory outside the app's own install folder (the user's profile, else the temp
    /// folder), so a launched installer holds no handle on files it replaces. Null when neither
    /// exists.
    /// </summary>
    public static string? NeutralWorkingDirectory
    {
        get
        {
            var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(profile) && Directory.Exists(profile))
                return profile;
            var temp = Path.GetTempPath();
            return Directory.Exists(temp) ? temp : null;
        }
    }
}
