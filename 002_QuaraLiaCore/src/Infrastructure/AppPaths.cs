namespace QuaraLia.Core.Infrastructure;

/// <summary>The per-user folders the program keeps its state under.</summary>
public static class AppPaths
{
    /// <summary>The roaming application-data folder (settings, chats, mesh identity).</summary>
    public static string StateRoot => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);

    /// <summary>The machine-local application-data folder (caches, logs, installed helpers).</summary>
    public static string LocalStateRoot => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create);

    /// <summary>The folder per-user programs install under (its "Programs" subfolder).</summary>
    public static string LocalProgramsRoot => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
