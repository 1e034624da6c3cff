/*
 * Turns the paths of a downloaded update into a Windows batch script that replaces the installed
 * executable, launches it and checks that it started. Resolve inspects the download (a single file
 * or an extracted folder with optional runtimes and headless subfolders), works out bridge mode,
 * and passes every path through the sanitizers before packing them into an UpdateTargetPaths.
 * BuildUpdateScript takes such values and joins fixed script text with optional blocks that
 * collapse to empty strings when their flag is false. The generated script logs to one file
 * throughout: it kills running instances, backs up, copies, launches with --after-update, polls
 * for a success marker, and then either finishes or rolls back. Both the success and the rollback
 * paths end at the shared :cleanup label, where the script removes or retains the download and
 * deletes itself.
 */
using System;
using System.IO;
using System.Linq;

namespace QuaraLia.Core.Services;

/// <summary>
/// Resolves the <see cref="UpdateTargetPaths"/> and builds the .bat that swaps the
/// installed .exe, witnesses the launch, health-checks,
/// and rolls back on failure — plus the small sanitizers the script depends on.
/// Pure string-building: no processes, no UI.
/// </summary>
public static class UpdateScriptBuilder
{
    /// <summary>
    /// Checks the file system only through Directory.Exists and writes nothing; a null newVersion
    /// becomes "unknown" before it is sanitized.
    /// </summary>
    public static UpdateTargetPaths Resolve(
        string installDir, string currentExePath, string downloadedPath, string newVersion,
        string successMarkerPath, string rollbackMarkerPath, string updatesDir, string logPath)
    {
        var isFolder = Directory.Exists(downloadedPath);
        // Only letters, digits, '.', '_' and '-' survive, so "1.2.3 beta!" becomes "1.2.3beta".
        var safeVersion = SanitizeVersionLabel(newVersion ?? "unknown");
        string sourceExe = isFolder ? Path.Combine(downloadedPath, "QuaraLia.exe") : downloadedPath;
        // A single-file download cannot carry a runtimes folder, so the source path stays null and
        // hasRuntimes ends up false without touching the disk.
        var sourceRuntimes = isFolder ? Path.Combine(downloadedPath, "runtimes") : null;
        var hasRuntimes = sourceRuntimes != null && Directory.Exists(sourceRuntimes);
        // Same rule as runtimes: the headless folder is looked for only inside a folder download,
        // and hasHeadless is true only if it exists there.
        var sourceHeadless = isFolder ? Path.Combine(downloadedPath, "headless") : null;
        var hasHeadless = sourceHeadless != null && Directory.Exists(sourceHeadless);

        // Bridge detection: a bridge is needed when the running executable is not
        // QuaraLia.exe (e.g. the legacy ClaudeCodeWin.exe).
        var isBridge = !string.Equals(
            Path.GetFileNameWithoutExtension(currentExePath), "QuaraLia", StringComparison.OrdinalIgnoreCase);
        
        // In bridge mode the new exe is installed as QuaraLia.exe beside the running one. The
        // running exe is still used for the backup, for relaunching on failure, and for deletion
        // on success.
        var actualCurrentExePath = isBridge ? Path.Combine(installDir, "QuaraLia.exe") : currentExePath;
        // Runtimes and headless targets are built under installDir in both modes, not under the
        // directory of currentExePath.
        var actualCurrentDir = installDir;

        // The backup sits next to the running executable with a ".bak" suffix.
        var backupExePath = SanitizeBatchPath(currentExePath + ".bak");
        // Every path destined for the .bat goes through SanitizeBatchPath, because the script
        // embeds each one inside double quotes on a command line.
        var sanitizedMarkerPath = SanitizeBatchPath(successMarkerPath);
        var sanitizedRollbackPath = SanitizeBatchPath(rollbackMarkerPath);
        var sanitizedSource = SanitizeBatchPath(sourceExe);
        var sanitizedTarget = SanitizeBatchPath(actualCurrentExePath);
        // When a folder is absent the source path is an empty string; the script builder uses
        // source runtimes and headless paths only inside blocks gated by the matching flag, so
        // with consistent flags the empty value never reaches the script.
        var sanitizedSourceRuntimes = hasRuntimes ? SanitizeBatchPath(sourceRuntimes!) : "";
        var sanitizedTargetRuntimes = SanitizeBatchPath(Path.Combine(actualCurrentDir, "runtimes"));
        var sanitizedSourceHeadless = hasHeadless ? SanitizeBatchPath(sourceHeadless!) : "";
        var sanitizedTargetHeadless = SanitizeBatchPath(Path.Combine(actualCurrentDir, "headless"));
        // The cleanup path is the original download, whether a folder or a file; the script later
        // removes it with rmdir or del according to isFolder.
        var sanitizedCleanupPath = SanitizeBatchPath(downloadedPath);
        // This is the running exe, which differs from the install target only in bridge mode.
        var sanitizedCurrentPath = SanitizeBatchPath(currentExePath);
        // The label doubles each single quote and then escapes '!', so "C:\It's!\QuaraLia.exe"
        // becomes "C:\It''s^!\QuaraLia.exe".
        var rollbackLabel = EscapeDelayedExpansion(actualCurrentExePath.Replace("'", "''"));
        var sanitizedLogPath = SanitizeBatchPath(logPath);
        var sanitizedUpdatesDir = SanitizeBatchPath(updatesDir);

        // The raw sourceExe and actualCurrentExePath are returned alongside their sanitized forms.
        return new UpdateTargetPaths(isBridge, hasRuntimes, hasHeadless, isFolder, safeVersion,
            sourceExe, actualCurrentExePath, sanitizedLogPath, sanitizedUpdatesDir,
            sanitizedSource, sanitizedTarget, sanitizedCurrentPath, backupExePath,
            sanitizedMarkerPath, sanitizedRollbackPath,
            sanitizedSourceRuntimes, sanitizedTargetRuntimes,
            sanitizedSourceHeadless, sanitizedTargetHeadless,
            sanitizedCleanupPath, rollbackLabel);
    }

    /// <summary>
    /// Expects the path arguments already sanitized, since it interpolates them verbatim. In the
    /// normal script the exe copy is tried up to 5 times, with a re-kill and a 1 s pause before
    /// each attempt and a 3 s wait after a failure; an attempt counts only when copy succeeds and
    /// the source and target byte sizes match. Exhausting all attempts goes to :rollback, which
    /// restores the .bak up to 3 times with 2 s waits before restoring the folder backups. A failed
    /// exe backup relaunches the current exe and jumps straight to :cleanup. In both scripts the
    /// final del "%~f0" removes the running script file.
    /// </summary>
    public static string BuildUpdateScript(
        bool isBridge, bool hasRuntimes, bool hasHeadless, bool isFolder,
        string versionLabel, string sanitizedLogPath, string sanitizedUpdatesDir,
        string sourceExe, string targetExe, string currentExe, string backupExe,
        string markerPath, string rollbackPath,
        string sourceRuntimes, string targetRuntimes,
        string sourceHeadless, string targetHeadless,
        string cleanupPath, string psTargetExe,
        string? rollbackLabel = null,
        bool deleteSourceOnCleanup = true)
    {
        // A null or whitespace label falls back to the version label, e.g. "1.4.0". The script
        // writes it with "(echo tag)> file" because in "echo 1.4.0> file" cmd would read the
        // trailing digit followed by '>' as a stream-handle redirection.
        var rollbackTag = string.IsNullOrWhiteSpace(rollbackLabel) ? versionLabel : rollbackLabel;
        // xcopy /E copies the whole tree including empty folders, /Y overwrites without a prompt
        // and /I treats the destination as a directory; "if errorlevel 1" matches any exit code of
        // 1 or higher and sends the script to rollback.
        var runtimesBlock = hasRuntimes ? $@"
REM Copy native DLLs (Whisper, ONNX Runtime, etc.)
xcopy /E /Y /I ""{sourceRuntimes}"" ""{targetRuntimes}"" >> ""{sanitizedLogPath}"" 2>&1
if errorlevel 1 goto rollback" : "";
        // The live runtimes folder is copied to "<target>.bak" before the new files overwrite it;
        // a failed copy here goes to rollback rather than continuing without a backup.
        var runtimesBackupBlock = hasRuntimes ? $@"
REM Backup runtimes
if exist ""{targetRuntimes}"" (
    xcopy /E /Y /I ""{targetRuntimes}"" ""{targetRuntimes}.bak"" >> ""{sanitizedLogPath}"" 2>&1
    if errorlevel 1 goto rollback
)" : "";
        // The live folder is removed before the restore because xcopy merges, so files added by
        // the new version would otherwise remain. The .bak is deleted only when the restore
        // returned errorlevel 0, which keeps the backup if the restore failed.
        var runtimesRollbackBlock = hasRuntimes ? $@"
if exist ""{targetRuntimes}.bak"" (
    if exist ""{targetRuntimes}"" (
        rmdir /S /Q ""{targetRuntimes}"" >> ""{sanitizedLogPath}"" 2>&1
        if exist ""{targetRuntimes}"" (
            echo [%date% %time%] [CMD] WARNING: Failed to remove runtimes dir, rollback may be incomplete >> ""{sanitizedLogPath}""
        )
    )
    xcopy /E /Y /I ""{targetRuntimes}.bak"" ""{targetRuntimes}"" >> ""{sanitizedLogPath}"" 2>&1
    if not errorlevel 1 rmdir /S /Q ""{targetRuntimes}.bak"" >> ""{sanitizedLogPath}"" 2>&1
)" : "";
        // Runs only on the success path, where the runtimes backup is no longer needed.
        var runtimesCleanupBlock = hasRuntimes ? $@"
if exist ""{targetRuntimes}.bak"" rmdir /S /Q ""{targetRuntimes}.bak"" >> ""{sanitizedLogPath}"" 2>&1" : "";

        // Headless daemon blocks — quaralia-headless.exe is a separate process from the
        // desktop UI. It is killed before the copy and backed up, copied and rolled back
        // like runtimes; without a headless folder every block is empty.
        var killHeadlessBlock = hasHeadless
            ? "taskkill /F /IM quaralia-headless.exe /T >> \"" + sanitizedLogPath + "\" 2>&1"
            : "";
        // Unlike runtimes, a failed headless copy only logs a warning and does not jump to
        // rollback.
        var headlessBlock = hasHeadless ? $@"
REM Copy headless control-plane host (quaralia-headless.exe + deps).
REM Non-critical to ROLLBACK (warn and continue), but NOT harmless: on failure the
REM mesh daemon keeps running the stale on-disk binary. The in-process fallback only
REM covers the desktop's own chat backend, NOT the mesh server.
xcopy /E /Y /I ""{sourceHeadless}"" ""{targetHeadless}"" >> ""{sanitizedLogPath}"" 2>&1
if errorlevel 1 echo [%date% %time%] [CMD] WARNING: headless copy failed - MESH daemon stays on STALE binary (in-process fallback covers desktop chat only, NOT mesh) >> ""{sanitizedLogPath}""" : "";
        // A failed headless backup logs and continues, so a later headless rollback has no .bak to
        // restore from and its "if exist" guard skips it.
        var headlessBackupBlock = hasHeadless ? $@"
REM Backup headless host (non-critical — skip backup on failure rather than abort)
if exist ""{targetHeadless}"" (
    xcopy /E /Y /I ""{targetHeadless}"" ""{targetHeadless}.bak"" >> ""{sanitizedLogPath}"" 2>&1
    if errorlevel 1 echo [%date% %time%] [CMD] WARNING: headless backup failed - continuing >> ""{sanitizedLogPath}""
)" : "";
        // Mirrors the runtimes rollback: remove the live folder, restore from .bak, and delete the
        // .bak only after a successful restore.
        var headlessRollbackBlock = hasHeadless ? $@"
if exist ""{targetHeadless}.bak"" (
    if exist ""{targetHeadless}"" (
        rmdir /S /Q ""{targetHeadless}"" >> ""{sanitizedLogPath}"" 2>&1
        if exist ""{targetHeadless}"" (
            echo [%date% %time%] [CMD] WARNING: Failed to remove headless dir, rollback may be incomplete >> ""{sanitizedLogPath}""
        )
    )
    xcopy /E /Y /I ""{targetHeadless}.bak"" ""{targetHeadless}"" >> ""{sanitizedLogPath}"" 2>&1
    if not errorlevel 1 rmdir /S /Q ""{targetHeadless}.bak"" >> ""{sanitizedLogPath}"" 2>&1
)" : "";
        // Success-path removal of the headless backup.
        var headlessCleanupBlock = hasHeadless ? $@"
if exist ""{targetHeadless}.bak"" rmdir /S /Q ""{targetHeadless}.bak"" >> ""{sanitizedLogPath}"" 2>&1" : "";
        // Records whether the daemon was running before the taskkill, so :cleanup can
        // restart exactly what the update took down.
        var headlessCaptureBlock = hasHeadless ? @"
REM Note whether the headless daemon is running BEFORE the kill below, so a successful update
REM can put back exactly what it took down (see the restart block at :cleanup).
set ""HEADLESS_WAS_RUNNING=""
tasklist /FI ""IMAGENAME eq quaralia-headless.exe"" 2>&1 | %SystemRoot%\System32\find.exe /i ""quaralia-headless.exe"" >> """ + sanitizedLogPath + @""" 2>&1
if not errorlevel 1 set ""HEADLESS_WAS_RUNNING=1""" : "";
        // :cleanup path: restart the daemon only if it was running before and nothing
        // is running now.
        var headlessCleanupRestart = hasHeadless ? $@"

REM Restart the headless daemon we killed above, but ONLY if it was running before AND nothing
REM is running now (a healthy GUI re-spawns it itself; never leave a second host behind).
if not defined HEADLESS_WAS_RUNNING goto headless_restart_done
tasklist /FI ""IMAGENAME eq quaralia-headless.exe"" 2>&1 | %SystemRoot%\System32\find.exe /i ""quaralia-headless.exe"" >> ""{sanitizedLogPath}"" 2>&1
if not errorlevel 1 goto headless_restart_done
echo [%date% %time%] [CMD] Restarting headless daemon >> ""{sanitizedLogPath}""
start """" /D ""{targetHeadless}"" ""{targetHeadless}\quaralia-headless.exe""
:headless_restart_done" : "";

        // With deleteSourceOnCleanup the download is removed with rmdir for a folder or del for a
        // file; otherwise the download stays on disk and the script only logs that it was
        // retained.
        var extractDirCleanupCommand = deleteSourceOnCleanup
            ? (isFolder ? $@"rmdir /S /Q ""{cleanupPath}"" >> ""{sanitizedLogPath}"" 2>&1" : $@"del ""{cleanupPath}"" >> ""{sanitizedLogPath}"" 2>&1")
            : $@"echo [%date% %time%] [CMD] Source RETAINED (rollback cache): ""{cleanupPath}"" >> ""{sanitizedLogPath}""";

        // This log line appears only in the normal script; the bridge script emits just the
        // cleanup command.
        var extractDirCleanupBlock = deleteSourceOnCleanup
            ? @"echo [%date% %time%] [CMD] Cleanup: deleting extract dir >> """ + sanitizedLogPath + @""""
            : "REM Cleanup: extract dir retained as a rollback cache (the retention policy owns its lifetime)";

        // The bridge script never overwrites the running exe, so rollback only deletes the new
        // QuaraLia.exe and relaunches the old one. A failed backup or install relaunches the
        // current exe and jumps to cleanup without rolling back. There is no copy retry loop, and
        // on success the old exe is deleted.
        if (isBridge)
        {
            // The health check loops up to 20 times about 1 s apart. The marker appearing means
            // success, QuaraLia.exe disappearing means rollback, and still running at the end also
            // counts as success.
            return $@"@echo off
setlocal enabledelayedexpansion
echo [%date% %time%] [CMD] Bridge update started for {versionLabel} >> ""{sanitizedLogPath}""
echo [%date% %time%] [CMD] Source EXE: ""{sourceExe}"" >> ""{sanitizedLogPath}""
echo [%date% %time%] [CMD] Target EXE: ""{targetExe}"" >> ""{sanitizedLogPath}""
echo [%date% %time%] [CMD] Bridge from: ""{currentExe}"" >> ""{sanitizedLogPath}""

REM Check source BEFORE waiting for process exit
if exist ""{sourceExe}"" (
    echo [%date% %time%] [CMD] Source exists at script start >> ""{sanitizedLogPath}""
    for %%A in (""{sourceExe}"") do echo [%date% %time%] [CMD] Source size at start: %%~zA bytes >> ""{sanitizedLogPath}""
) else (
    echo [%date% %time%] [CMD] WARNING: Source MISSING at script start! >> ""{sanitizedLogPath}""
    dir ""{cleanupPath}"" >> ""{sanitizedLogPath}"" 2>&1
)
{headlessCaptureBlock}
REM Force-kill all QuaraLia instances (managed code already cancelled sessions)
taskkill /F /IM QuaraLia.exe >> ""{sanitizedLogPath}"" 2>&1
taskkill /F /IM ClaudeCodeWin.exe /T >> ""{sanitizedLogPath}"" 2>&1
{killHeadlessBlock}
timeout /t 2 /nobreak >> ""{sanitizedLogPath}"" 2>&1
echo [%date% %time%] [CMD] Post-taskkill wait complete >> ""{sanitizedLogPath}""

REM Check source AFTER process exit
if exist ""{sourceExe}"" (
    echo [%date% %time%] [CMD] Source exists after process exit >> ""{sanitizedLogPath}""
    for %%A in (""{sourceExe}"") do echo [%date% %time%] [CMD] Source size after exit: %%~zA bytes >> ""{sanitizedLogPath}""
) else (
    echo [%date% %time%] [CMD] CRITICAL: Source GONE after process exit! >> ""{sanitizedLogPath}""
    echo [%date% %time%] [CMD] Listing parent dir: >> ""{sanitizedLogPath}""
    dir ""{cleanupPath}"" >> ""{sanitizedLogPath}"" 2>&1
    echo [%date% %time%] [CMD] Listing updates dir: >> ""{sanitizedLogPath}""
    dir ""{sanitizedUpdatesDir}"" >> ""{sanitizedLogPath}"" 2>&1
    goto rollback
)

REM Backup current version
copy /Y ""{currentExe}"" ""{backupExe}"" >> ""{sanitizedLogPath}"" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] BACKUP FAILED >> ""{sanitizedLogPath}""
    start """" ""{currentExe}""
    goto cleanup
)
{runtimesBackupBlock}
{headlessBackupBlock}
REM Re-kill before install copy
taskkill /F /IM QuaraLia.exe >> ""{sanitizedLogPath}"" 2>&1
taskkill /F /IM ClaudeCodeWin.exe /T >> ""{sanitizedLogPath}"" 2>&1
{killHeadlessBlock}
timeout /t 1 /nobreak >> ""{sanitizedLogPath}"" 2>&1

REM Install as QuaraLia.exe (new name)
copy /Y ""{sourceExe}"" ""{targetExe}"" >> ""{sanitizedLogPath}"" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] BRIDGE INSTALL FAILED >> ""{sanitizedLogPath}""
    start """" ""{currentExe}""
    goto cleanup
)
echo [%date% %time%] [CMD] EXE installed >> ""{sanitizedLogPath}""
{runtimesBlock}
{headlessBlock}
REM Create new shortcuts via PowerShell
powershell -NoProfile -Command ""$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut([IO.Path]::Combine([Environment]::GetFolderPath('Desktop'), 'QuaraLia.lnk')); $s.TargetPath = '{psTargetExe}'; $s.Save()""
powershell -NoProfile -Command ""$d = [IO.Path]::Combine([Environment]::GetFolderPath('Programs'), 'QuaraLia'); New-Item -ItemType Directory -Force -Path $d | Out-Null; $ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut([IO.Path]::Combine($d, 'QuaraLia.lnk')); $s.TargetPath = '{psTargetExe}'; $s.Save()""

REM Remove old shortcuts
if exist ""%USERPROFILE%\Desktop\ClaudeCodeWin.lnk"" del ""%USERPROFILE%\Desktop\ClaudeCodeWin.lnk"" >> ""{sanitizedLogPath}"" 2>&1
if exist ""%APPDATA%\Microsoft\Windows\Start Menu\Programs\ClaudeCodeWin\ClaudeCodeWin.lnk"" (
    del ""%APPDATA%\Microsoft\Windows\Start Menu\Programs\ClaudeCodeWin\ClaudeCodeWin.lnk"" >> ""{sanitizedLogPath}"" 2>&1
    rmdir ""%APPDATA%\Microsoft\Windows\Start Menu\Programs\ClaudeCodeWin"" >> ""{sanitizedLogPath}"" 2>&1
)
if exist ""%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup\ClaudeCodeWin.lnk"" del ""%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup\ClaudeCodeWin.lnk"" >> ""{sanitizedLogPath}"" 2>&1

REM Flush icon cache
ie4uinit.exe -show >> ""{sanitizedLogPath}"" 2>&1

REM Clear stale marker
if exist ""{markerPath}"" del ""{markerPath}"" >> ""{sanitizedLogPath}"" 2>&1

REM Launch new QuaraLia.exe
echo [%date% %time%] [CMD] Launching new version (bridge) >> ""{sanitizedLogPath}""
start """" ""{targetExe}"" --after-update

REM Health check
set /a ""countdown=20""
:healthcheck
if exist ""{markerPath}"" (
    echo [%date% %time%] [CMD] Marker found - success >> ""{sanitizedLogPath}""
    goto success
)
tasklist /FI ""IMAGENAME eq QuaraLia.exe"" 2>&1 | %SystemRoot%\System32\find.exe /i ""QuaraLia.exe"" >> ""{sanitizedLogPath}"" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] Process not found at countdown=!countdown! - ROLLBACK >> ""{sanitizedLogPath}""
    goto rollback
)
timeout /t 1 /nobreak >> ""{sanitizedLogPath}"" 2>&1
set /a ""countdown-=1""
if !countdown! gtr 0 goto healthcheck
echo [%date% %time%] [CMD] Timeout reached, process alive - success >> ""{sanitizedLogPath}""
goto success

:rollback
REM Bridge rollback: remove failed QuaraLia.exe, keep original ClaudeCodeWin.exe intact
echo [%date% %time%] [CMD] Bridge rolling back >> ""{sanitizedLogPath}""
del ""{targetExe}"" >> ""{sanitizedLogPath}"" 2>&1
del ""{backupExe}"" >> ""{sanitizedLogPath}"" 2>&1
{runtimesRollbackBlock}
{headlessRollbackBlock}
(echo {rollbackTag})> ""{rollbackPath}""
echo [%date% %time%] [CMD] Bridge rollback complete >> ""{sanitizedLogPath}""
start """" ""{currentExe}""
goto cleanup

:success
echo [%date% %time%] [CMD] Bridge update successful >> ""{sanitizedLogPath}""
REM Delete old ClaudeCodeWin.exe now that QuaraLia.exe is running
del ""{currentExe}"" >> ""{sanitizedLogPath}"" 2>&1
del ""{backupExe}"" >> ""{sanitizedLogPath}"" 2>&1
del ""{markerPath}"" >> ""{sanitizedLogPath}"" 2>&1
{runtimesCleanupBlock}
{headlessCleanupBlock}
:cleanup{headlessCleanupRestart}
{extractDirCleanupCommand}
del ""%~f0"" >> ""{sanitizedLogPath}"" 2>&1";
        }

        // Normal update batch (non-bridge)
        return $@"@echo off
setlocal enabledelayedexpansion
echo [%date% %time%] [CMD] Update script started for {versionLabel} >> ""{sanitizedLogPath}""
echo [%date% %time%] [CMD] Source EXE: ""{sourceExe}"" >> ""{sanitizedLogPath}""
echo [%date% %time%] [CMD] Target EXE: ""{currentExe}"" >> ""{sanitizedLogPath}""
echo [%date% %time%] [CMD] Cleanup path: ""{cleanupPath}"" >> ""{sanitizedLogPath}""

REM Check source BEFORE waiting for process exit
if exist ""{sourceExe}"" (
    echo [%date% %time%] [CMD] Source exists at script start >> ""{sanitizedLogPath}""
    for %%A in (""{sourceExe}"") do echo [%date% %time%] [CMD] Source size at start: %%~zA bytes >> ""{sanitizedLogPath}""
) else (
    echo [%date% %time%] [CMD] WARNING: Source MISSING at script start! >> ""{sanitizedLogPath}""
    dir ""{cleanupPath}"" >> ""{sanitizedLogPath}"" 2>&1
)
{headlessCaptureBlock}
REM Force-kill all QuaraLia instances (managed code already cancelled sessions)
taskkill /F /IM QuaraLia.exe >> ""{sanitizedLogPath}"" 2>&1
taskkill /F /IM ClaudeCodeWin.exe /T >> ""{sanitizedLogPath}"" 2>&1
{killHeadlessBlock}
timeout /t 2 /nobreak >> ""{sanitizedLogPath}"" 2>&1
echo [%date% %time%] [CMD] Post-taskkill wait complete >> ""{sanitizedLogPath}""

REM Clean up stale .new file (after process exit so file is not locked)
if exist ""{currentExe}.new"" (
    del ""{currentExe}.new"" >> ""{sanitizedLogPath}"" 2>&1
    if exist ""{currentExe}.new"" (
        echo [%date% %time%] [CMD] WARNING: Failed to delete stale .new file >> ""{sanitizedLogPath}""
    ) else (
        echo [%date% %time%] [CMD] Cleaned up stale .new file >> ""{sanitizedLogPath}""
    )
)

REM Check source AFTER process exit — did shutdown delete it?
if exist ""{sourceExe}"" (
    echo [%date% %time%] [CMD] Source exists after process exit >> ""{sanitizedLogPath}""
    for %%A in (""{sourceExe}"") do echo [%date% %time%] [CMD] Source size after exit: %%~zA bytes >> ""{sanitizedLogPath}""
) else (
    echo [%date% %time%] [CMD] CRITICAL: Source GONE after process exit! >> ""{sanitizedLogPath}""
    echo [%date% %time%] [CMD] Listing parent dir: >> ""{sanitizedLogPath}""
    dir ""{cleanupPath}"" >> ""{sanitizedLogPath}"" 2>&1
    echo [%date% %time%] [CMD] Listing updates dir: >> ""{sanitizedLogPath}""
    dir ""{sanitizedUpdatesDir}"" >> ""{sanitizedLogPath}"" 2>&1
    goto rollback
)

REM Backup current version
echo [%date% %time%] [CMD] Creating backup... >> ""{sanitizedLogPath}""
copy /Y ""{currentExe}"" ""{backupExe}"" >> ""{sanitizedLogPath}"" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] BACKUP FAILED >> ""{sanitizedLogPath}""
    start """" ""{currentExe}""
    goto cleanup
)
echo [%date% %time%] [CMD] Backup created >> ""{sanitizedLogPath}""
{runtimesBackupBlock}
{headlessBackupBlock}
REM Install new version (direct copy with retry)
set /a ""retries=0""
:install_retry
set /a ""retries+=1""
echo [%date% %time%] [CMD] === Copy attempt !retries! of 5 === >> ""{sanitizedLogPath}""

REM Re-kill any instances that may have started between retries
taskkill /F /IM QuaraLia.exe >> ""{sanitizedLogPath}"" 2>&1
taskkill /F /IM ClaudeCodeWin.exe /T >> ""{sanitizedLogPath}"" 2>&1
{killHeadlessBlock}
timeout /t 1 /nobreak >> ""{sanitizedLogPath}"" 2>&1

REM Diagnostic: Does source file exist?
if not exist ""{sourceExe}"" (
    echo [%date% %time%] [CMD] DIAG: Source NOT FOUND >> ""{sanitizedLogPath}""
    dir ""{cleanupPath}"" >> ""{sanitizedLogPath}"" 2>&1
    goto install_retry_wait
)
for %%A in (""{sourceExe}"") do (
    echo [%date% %time%] [CMD] DIAG: Source size=%%~zA bytes, attribs=%%~aA >> ""{sanitizedLogPath}""
)

REM Diagnostic: Target state
if exist ""{currentExe}"" (
    for %%B in (""{currentExe}"") do echo [%date% %time%] [CMD] DIAG: Target exists, size=%%~zB bytes, attribs=%%~aB >> ""{sanitizedLogPath}""
) else (
    echo [%date% %time%] [CMD] DIAG: Target does not exist >> ""{sanitizedLogPath}""
)

REM Copy source directly to target (process already stopped above)
copy /Y ""{sourceExe}"" ""{currentExe}"" >> ""{sanitizedLogPath}"" 2>&1
set ""COPY_ERR=!errorlevel!""
if not ""!COPY_ERR!""==""0"" goto install_copy_failed

REM Verify target size matches source
for %%S in (""{sourceExe}"") do set ""SRC_SIZE=%%~zS""
for %%T in (""{currentExe}"") do set ""TGT_SIZE=%%~zT""
if not ""!SRC_SIZE!""==""!TGT_SIZE!"" (
    echo [%date% %time%] [CMD] DIAG: Size mismatch! source=!SRC_SIZE! target=!TGT_SIZE! >> ""{sanitizedLogPath}""
    goto install_retry_wait
)
goto install_ok

:install_copy_failed
echo [%date% %time%] [CMD] DIAG: copy to target FAILED, errorlevel=!COPY_ERR! >> ""{sanitizedLogPath}""
goto install_retry_wait

:install_retry_wait
echo [%date% %time%] [CMD] Attempt !retries! of 5 failed >> ""{sanitizedLogPath}""
if !retries! lss 5 (
    echo [%date% %time%] [CMD] Waiting 3 seconds before retry... >> ""{sanitizedLogPath}""
    timeout /t 3 /nobreak >> ""{sanitizedLogPath}"" 2>&1
    goto install_retry
)
echo [%date% %time%] [CMD] INSTALL FAILED after 5 attempts >> ""{sanitizedLogPath}""
goto rollback
:install_ok
echo [%date% %time%] [CMD] Copy succeeded on attempt !retries! >> ""{sanitizedLogPath}""
for %%A in (""{currentExe}"") do echo [%date% %time%] [CMD] Target size: %%~zA bytes >> ""{sanitizedLogPath}""
if !retries! gtr 1 (
    echo [%date% %time%] [CMD] WARNING: Required !retries! attempts >> ""{sanitizedLogPath}""
)
{runtimesBlock}
{headlessBlock}
REM Flush icon cache
ie4uinit.exe -show >> ""{sanitizedLogPath}"" 2>&1
for %%s in (
    ""%USERPROFILE%\Desktop\QuaraLia.lnk""
    ""%APPDATA%\Microsoft\Windows\Start Menu\Programs\QuaraLia\QuaraLia.lnk""
    ""%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup\QuaraLia.lnk""
) do (
    if exist %%s copy /b %%s+,, %%s >> ""{sanitizedLogPath}"" 2>&1
)

REM Clear stale marker
if exist ""{markerPath}"" del ""{markerPath}"" >> ""{sanitizedLogPath}"" 2>&1

REM Launch new version
echo [%date% %time%] [CMD] Launching new version >> ""{sanitizedLogPath}""
start """" ""{currentExe}"" --after-update

REM Health check
set /a ""countdown=20""
:healthcheck
if exist ""{markerPath}"" (
    echo [%date% %time%] [CMD] Marker found - success >> ""{sanitizedLogPath}""
    goto success
)
tasklist /FI ""IMAGENAME eq QuaraLia.exe"" 2>&1 | %SystemRoot%\System32\find.exe /i ""QuaraLia.exe"" >> ""{sanitizedLogPath}"" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] Process not found at countdown=!countdown! - ROLLBACK >> ""{sanitizedLogPath}""
    goto rollback
)
timeout /t 1 /nobreak >> ""{sanitizedLogPath}"" 2>&1
set /a ""countdown-=1""
if !countdown! gtr 0 goto healthcheck
echo [%date% %time%] [CMD] Timeout reached, process alive - success >> ""{sanitizedLogPath}""
goto success

:rollback
echo [%date% %time%] [CMD] Rolling back to backup >> ""{sanitizedLogPath}""
if not exist ""{backupExe}"" (
    echo [%date% %time%] [CMD] CRITICAL: Backup file missing, cannot rollback >> ""{sanitizedLogPath}""
    goto cleanup
)
set /a ""rb_retries=0""
:rollback_retry
set /a ""rb_retries+=1""
copy /Y ""{backupExe}"" ""{currentExe}"" >> ""{sanitizedLogPath}"" 2>&1
if not errorlevel 1 goto rollback_ok
echo [%date% %time%] [CMD] Rollback copy failed, attempt !rb_retries! of 3 >> ""{sanitizedLogPath}""
if !rb_retries! lss 3 (
    timeout /t 2 /nobreak >> ""{sanitizedLogPath}"" 2>&1
    goto rollback_retry
)
echo [%date% %time%] [CMD] ROLLBACK FAILED after 3 attempts >> ""{sanitizedLogPath}""
goto cleanup
:rollback_ok
echo [%date% %time%] [CMD] Rollback succeeded >> ""{sanitizedLogPath}""
{runtimesRollbackBlock}
{headlessRollbackBlock}
(echo {rollbackTag})> ""{rollbackPath}""
echo [%date% %time%] [CMD] Rollback complete, launching old version >> ""{sanitizedLogPath}""
start """" ""{currentExe}""
REM Clean up backup after successful rollback
del ""{backupExe}"" >> ""{sanitizedLogPath}"" 2>&1
goto cleanup

:success
echo [%date% %time%] [CMD] Update successful >> ""{sanitizedLogPath}""
del ""{backupExe}"" >> ""{sanitizedLogPath}"" 2>&1
del ""{markerPath}"" >> ""{sanitizedLogPath}"" 2>&1
{runtimesCleanupBlock}
{headlessCleanupBlock}
:cleanup{headlessCleanupRestart}
{extractDirCleanupBlock}
{extractDirCleanupCommand}
echo [%date% %time%] [CMD] Script complete >> ""{sanitizedLogPath}""
del ""%~f0"" >> ""{sanitizedLogPath}"" 2>&1";
    }

    // --- Pure sanitization helpers ------------------------------------------------

    /// <summary>Keeps only letters, digits, '.', '_', '-' — safe to embed in a version tag.</summary>
    internal static string SanitizeVersionLabel(string label)
    {
        // Unicode letters and digits pass too, since char.IsLetterOrDigit is not limited to ASCII.
        var chars = label.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');
        // The result can be empty when every character is filtered out, e.g. "!!!" gives "".
        return new string(chars.ToArray());
    }

    /// <summary>
    /// Makes a path safe to interpolate into the update .bat: strips CR/LF (prevents a
    /// path from spawning a separate batch line), removes any embedded quote, doubles
    /// '%' and neutralizes '!' for delayed expansion.
    /// </summary>
    internal static string SanitizeBatchPath(string path)
    {
        // Removing CR and LF keeps the path on one line of the generated script, so no part of it
        // can start a new command.
        path = path.Replace("\r", "").Replace("\n", "");
        // Each path is wrapped in double quotes in the script, so an embedded quote would end the
        // quoted argument early; quotes are removed rather than escaped.
        path = path.Replace("\"", "");
        // cmd.exe expands %...% before quoting and redirection are applied, so a '%' in a
        // path could inject commands even inside quotes. Doubling makes it a literal '%'.
        path = path.Replace("%", "%%");
        // This runs after the '%' doubling, so "C:\A%B!\x" becomes "C:\A%%B^!\x", which cmd reads
        // back as "C:\A%B!\x".
        path = EscapeDelayedExpansion(path);
        return path;
    }

    /// <summary>
    /// Neutralizes '!' for the delayed expansion enabled in the generated .bat: carets are
    /// doubled and each '!' becomes '^!', so the expander yields the original text.
    /// A path without '!' is returned unchanged.
    /// </summary>
    internal static string EscapeDelayedExpansion(string path) {
        // Cmd's delayed-expansion pass treats '^' as an escape only in text that also contains a
        // '!', so a path without '!' needs no change and keeps its carets as they are.
        if (!path.Contains('!')) return path;
        // Carets are doubled first so that the carets added in front of '!' are not doubled as
        // well: "a^b!c" becomes "a^^b^!c", which delayed expansion turns back into "a^b!c".
        return path.Replace("^", "^^").Replace("!", "^!");
    }
}
