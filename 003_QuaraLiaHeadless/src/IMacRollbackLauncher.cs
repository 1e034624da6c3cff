namespace QuaraLia.Headless;

/// <summary>
/// Starts the staged rollback build of the mac daemon (<c>install-daemon.sh</c> in rollback-only
/// mode) from the <c>$BIN_DIR</c> tree and the stash directory.
/// </summary>
internal interface IMacRollbackLauncher
{
    void LaunchRollback(string binDir, string rollbackDir);
}
