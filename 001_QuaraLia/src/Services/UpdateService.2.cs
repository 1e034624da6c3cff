using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Services
{
	public class UpdateService
	{
		private const string BaseUrl = "https://downloads.example/admin/quaralia";
		public string UpdateChannel { get; set; } = "stable";
		/// <summary>
		/// Only the exact, case-sensitive value "beta" selects the beta manifest; any other value
		/// reads the stable one.
		/// </summary>
		private string VersionUrl => UpdateChannel == "beta"
			? $"{BaseUrl}/version-beta.json"
			: $"{BaseUrl}/version.json";
		private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

		private Timer? _timer;
		// Blacklisted versions — skipped during update checks
		public ConcurrentDictionary<string, byte> BlacklistedVersions { get; set; } = new();
		/// <summary>
		/// An int rather than a bool because Interlocked only operates on numeric fields; 1 means a
		/// check is running.
		/// </summary>
		private int _isChecking;

		private static readonly string UpdatesDir = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"QuaraLia", "updates");

		// Separate log file for the update flow.
		private static readonly string UpdateLogPath = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"QuaraLia", "updates", "update.log");

		/// <summary>
		/// Detached file logger for the update flow. Writes to
		/// updates/update.log directly with a [C#] tag for triage.
		/// </summary>
		private static void Log(string message)
		{
			// Logging must never break the update flow. A write that fails, for example because
			// the file is momentarily locked, is dropped silently.
			try
			{
				// Created on every call because a log line may be the first thing written under
				// updates/.
				Directory.CreateDirectory(UpdatesDir);
				File.AppendAllText(UpdateLogPath,
					$"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{"C#"}] {message}\r\n");
			}
			catch { }
		}

		// Success marker — its presence tells the update script the new version started
		public static string SuccessMarkerPath => Path.Combine(UpdatesDir, "update-success.marker");

		// Rollback marker — written by the update script BEFORE launching the old exe
		public static string RollbackMarkerPath => Path.Combine(UpdatesDir, "update-rollback.txt");

		// Shared HttpClient with bounded pooled-connection lifetime. Recycling
		// pooled connections every 10 minutes keeps each version-check attempt
		// off a stale socket while preserving the bulk of the keep-alive benefit.
		private static readonly HttpClient _http = new HttpClient(new SocketsHttpHandler
		{
			PooledConnectionLifetime = TimeSpan.FromMinutes(10),
		}) { Timeout = TimeSpan.FromSeconds(30) };
		/// <summary>
		/// Manifest keys are camelCase while the record properties are PascalCase, so matching must
		/// ignore case.
		/// </summary>
		private static readonly JsonSerializerOptions CaseInsensitiveOptions = new() { PropertyNameCaseInsensitive = true };

		public event Action<VersionInfo>? OnUpdateAvailable;
		public event Action<int>? OnDownloadProgress;
		/// <summary>
		/// Receives either the extract folder (zip download) or the downloaded exe (bare download);
		/// ApplyUpdate accepts both.
		/// </summary>
		public event Action<string>? OnUpdateReady; // path to downloaded exe
		public event Action<string>? OnError;

		/// <summary>
		/// Static and raised from ApplyUpdate on the UI thread with the tab names of busy sessions.
		/// </summary>
		public static event Action<IReadOnlyList<string>>? OnUpdateBlockedByActivity;

		/// <summary>
		/// When unset, ApplyUpdate treats the app as having no active sessions.
		/// </summary>
		public static Func<IReadOnlyList<(string TabName, string SessionId)>>? GetProcessingSessions { get; set; }

		/// <summary>
		/// Called by ApplyUpdate(force:true) to cancel all active sessions before
		/// the batch script kills the process.
		/// </summary>
		public static Action? ForceStopAllSessions { get; set; }

		public static bool IsRestartingForUpdate { get; private set; }

		/// <summary>
		/// Static, shared by every instance, and set by both DownloadAndApplyAsync and ApplyUpdate.
		/// </summary>
		public static bool IsUpdateActive { get; private set; }

		public string CurrentVersion { get; }
		private readonly IUiDispatcher _ui;
		private readonly IAppLifetime _appLifetime;

		public UpdateService(IUiDispatcher ui, IAppLifetime appLifetime)
		{
			_ui = ui;
			_appLifetime = appLifetime;
			// Text after '+' is build metadata; for example "1.4.2+abc123" becomes "1.4.2".
			// Without the attribute the version is "0.0.0", so any parseable remote version counts
			// as newer.
			CurrentVersion = typeof(UpdateService).Assembly
				.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
				?.InformationalVersion?.Split('+')[0] ?? "0.0.0";
		}

		public void StartPeriodicCheck()
		{
			// Disposing first keeps repeated calls from leaving two timers firing.
			_timer?.Dispose();
			// The returned task is discarded. CheckForUpdateAsync catches all exceptions, so
			// nothing goes unobserved. The first check runs 5 seconds after start, then every 4
			// hours. A tick that overlaps a running check returns at once.
			_timer = new Timer(_ => _ = CheckForUpdateAsync(), null,
				TimeSpan.FromSeconds(5), CheckInterval);
		}

		public void StopPeriodicCheck()
		{
			_timer?.Dispose();
			_timer = null;
		}

		/// <summary>
		/// Lightweight version probe — fetches version.json and returns the version
		/// string if it parses cleanly and is not blacklisted. Doesn't gate on the
		/// arch asset matching this machine and doesn't compare against
		/// CurrentVersion. Returns null on any failure (network timeout,
		/// malformed JSON, HTTP error) so the caller can fall back without crashing.
		/// </summary>
		public async Task<string?> GetLatestManifestVersionAsync()
		{
			try
			{
				using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
				// The 10-second token is tighter than the client's 30-second Timeout, so this
				// probe gives up sooner.
				var json = await _http.GetStringAsync(VersionUrl, cts.Token).ConfigureAwait(false);
				var manifest = JsonSerializer.Deserialize<VersionManifest>(json, CaseInsensitiveOptions);
				if (manifest?.Version is null) return null;
				return BlacklistedVersions.ContainsKey(manifest.Version) ? null : manifest.Version;
			}
			catch
			{
				return null;
			}
		}

		public async Task<VersionInfo?> CheckForUpdateAsync()
		{
			// Skip if a check is already in progress
			if (Interlocked.CompareExchange(ref _isChecking, 1, 0) != 0)
				return null;
			try
			{
				// Plain GetStringAsync (no explicit CTS) — bounded by the HttpClient Timeout.
				string json = await _http.GetStringAsync(VersionUrl).ConfigureAwait(false);
				var manifest = JsonSerializer.Deserialize<VersionManifest>(json, CaseInsensitiveOptions);
				if (manifest == null) return null;

				// A null Version fails TryParse, so a manifest without a version ends the check
				// here.
				if (!IsNewerVersion(manifest.Version, CurrentVersion)) return null;

				// Skip blacklisted versions
				if (BlacklistedVersions.ContainsKey(manifest.Version)) return null;

				// Every architecture other than Arm64, x86 included, looks for the win-x64 asset.
				string arch = RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
				// A manifest without "assets" deserializes Assets as null. The resulting exception
				// is swallowed by the catch below, and the method returns null.
				if (!manifest.Assets.TryGetValue(arch, out var asset)) return null;

				var info = new VersionInfo(manifest.Version, asset.Url, asset.Sha256, manifest.ReleaseNotes);
				// Raised on a thread-pool thread; handlers that touch UI must marshal themselves.
				OnUpdateAvailable?.Invoke(info);
				return info;
			}
			catch
			{
				return null;
			}
			finally
			{
				// Reset in finally, so an exception or early return never leaves later checks
				// permanently skipped.
				Interlocked.Exchange(ref _isChecking, 0);
			}
		}

		public async Task DownloadAndApplyAsync(VersionInfo info)
		{
			// Mark update as active.
			IsUpdateActive = true;
			try
			{
				// Rotate update.log when it exceeds 1MB. Prior-attempt logs land
				// in update.log.old for forensics.
				try
				{
					// Rotation happens before this attempt's first Log line, so the new attempt
					// begins a fresh file. The move overwrites any earlier .old file.
					if (File.Exists(UpdateLogPath) &&
						new FileInfo(UpdateLogPath).Length > 1 * 1024 * 1024)
					{
						File.Move(UpdateLogPath, UpdateLogPath + ".old", overwrite: true);
					}
				}
				catch { }

				Log("DownloadAndApply START v" + info.Version);
				Directory.CreateDirectory(UpdatesDir);
				// LocalPath excludes the query string. A URL path ending in "/" yields an empty
				// name, and then the extension is guessed from the whole URL text.
				string fileName = Path.GetFileName(new Uri(info.DownloadUrl).LocalPath);
				if (string.IsNullOrEmpty(fileName))
					fileName = info.DownloadUrl.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
						? $"update-{info.Version}.zip"
						: $"update-{info.Version}.exe";
				string downloadPath = Path.Combine(UpdatesDir, fileName);
				Log("Download path: " + downloadPath);

				using var response = await _http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
				response.EnsureSuccessStatusCode();

				// -1 when the server sends no Content-Length; progress events are then never
				// raised.
				long totalBytes = response.Content.Headers.ContentLength ?? -1;
				Log($"Download started, content-length: {totalBytes}");
				using var contentStream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
				using var fileStream = File.Create(downloadPath);

				// 81920 bytes matches Stream.CopyTo's default and stays below the 85,000-byte
				// large-object-heap threshold.
				byte[] buffer = new byte[81920];
				long totalRead = 0;
				int lastReportedPercent = -1;

				while (true)
				{
					int read = await contentStream.ReadAsync(buffer, default).ConfigureAwait(false);
					if (read == 0) break;
					await fileStream.WriteAsync(buffer.AsMemory(0, read), default).ConfigureAwait(false);
					totalRead += read;
					if (totalBytes > 0)
					{
						// Multiplying before dividing keeps integer precision, and long avoids
						// overflow on large files. For example, 40,960 read of 81,920 gives 50.
						// The event fires only when the whole percent changes, at most 101 times.
						int percent = (int)((totalRead * 100) / totalBytes);
						if (percent != lastReportedPercent)
						{
							lastReportedPercent = percent;
							OnDownloadProgress?.Invoke(percent);
						}
					}
				}
				await fileStream.FlushAsync().ConfigureAwait(false);
				// File.Create opens the file unshared. It must be closed here, not at method end,
				// before ComputeSha256Async and ZipFile.OpenRead reopen it.
				fileStream.Close();
				Log($"Download complete, bytes written: {totalRead}");

				if (!string.IsNullOrEmpty(info.Sha256))
				{
					string actualHash = await ComputeSha256Async(downloadPath).ConfigureAwait(false);
					Log($"SHA256 check: expected={info.Sha256.Substring(0,8)}... got={actualHash.Substring(0,8)}... match={string.Equals(actualHash, info.Sha256, StringComparison.OrdinalIgnoreCase)}");
					if (!string.Equals(actualHash, info.Sha256, StringComparison.OrdinalIgnoreCase))
					{
						// The mismatching file is removed so it is never handed to OnUpdateReady.
						// The finally block still clears IsUpdateActive.
						File.Delete(downloadPath);
						OnError?.Invoke("SHA256 mismatch — download corrupted. Please try again.");
						return;
					}
				}

				// If zip, extract to updates/extract-<version>/ directory
				if (downloadPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
				{
					string extractDir = Path.Combine(UpdatesDir, $"extract-{info.Version}");
					Log("Extract dir: " + extractDir);
					// A leftover folder from an earlier attempt at the same version would
					// otherwise mix its old files into the new extraction.
					if (Directory.Exists(extractDir))
					{
						Log("Extract dir already exists — deleting old");
						Directory.Delete(extractDir, recursive: true);
					}
					try
					{
						// The trailing separator makes the prefix test exact. Without it, an entry
						// resolving to extract-1.2.3x\a.dll would still start with
						// "...\extract-1.2.3".
						var fullExtract = Path.GetFullPath(extractDir) + Path.DirectorySeparatorChar;
						Directory.CreateDirectory(extractDir);
						int extractedCount = 0;
						using (var archive = ZipFile.OpenRead(downloadPath))
						{
							Log($"ZIP entries: {archive.Entries.Count}");
							foreach (var entry in archive.Entries)
							{
								// GetFullPath collapses ".." segments in the entry name, so the
								// check below compares the real destination.
								string fullEntryPath = Path.GetFullPath(Path.Combine(extractDir, entry.FullName));
								if (!fullEntryPath.StartsWith(fullExtract, StringComparison.OrdinalIgnoreCase))
									throw new InvalidOperationException($"Path traversal detected in update archive: {entry.FullName}");
								// An entry with an empty Name is a directory entry (its FullName
								// ends in '/'); it carries no data to extract.
								if (string.IsNullOrEmpty(entry.Name))
								{
									Directory.CreateDirectory(fullEntryPath);
								}
								else
								{
									// Creates parents for files whose archive has no explicit
									// directory entries.
									Directory.CreateDirectory(Path.GetDirectoryName(fullEntryPath)!);
									entry.ExtractToFile(fullEntryPath, overwrite: true);
									extractedCount++;
								}
							}
						}
						Log($"Extracted {extractedCount} files");
					}
					catch (Exception ex)
					{
						// Removes a partial extraction so a later attempt starts clean. The
						// rethrow reaches the outer catch, which reports "Download failed".
						Log("Extraction FAILED: " + ex.Message);
						if (Directory.Exists(extractDir)) Directory.Delete(extractDir, recursive: true);
						throw;
					}
					// Cleanup zip after extraction — do NOT delete extract dir here
					// The batch script needs it to copy the EXE after the process exits
					try { File.Delete(downloadPath); } catch { }

					// Post-extraction verification — the zip bundles QuaraLia.exe at root.
					string expectedExe = Path.Combine(extractDir, "QuaraLia.exe");
					bool exeExists = File.Exists(expectedExe);
					long exeSize = exeExists ? new FileInfo(expectedExe).Length : 0;
					Log($"Post-extract check: QuaraLia.exe exists={exeExists}, size={exeSize}");

					// Log extract dir contents for forensics
					try
					{
						var allFiles = Directory.GetFiles(extractDir, "*", SearchOption.AllDirectories);
						Log($"Extract dir contents ({allFiles.Length} files): " +
							string.Join(", ", allFiles.Select(f =>
								$"{Path.GetRelativePath(extractDir, f)}({new FileInfo(f).Length})")));
					}
					catch (Exception ex) { Log("Failed to list extract dir: " + ex.Message); }

					// From here on the extract folder, not the exe, is passed on. ApplyUpdate
					// tells the two cases apart with Directory.Exists.
					if (!exeExists)
					{
						// Remove extract dir since the zip was malformed
						Directory.Delete(extractDir, true);
						OnError?.Invoke("Update archive is corrupted: QuaraLia.exe not found.");
						return;
					}

					Log("Firing OnUpdateReady");
					// Handlers run synchronously on a thread-pool thread, because the awaits above
					// use ConfigureAwait(false). A handler that calls ApplyUpdate must first
					// switch to the UI thread, since ApplyUpdate throws on any other thread.
					// IsUpdateActive stays true until the handlers return.
					OnUpdateReady?.Invoke(extractDir);
					Log("OnUpdateReady returned");
				}
				else
				{
					Log("Bare EXE mode, firing OnUpdateReady with " + downloadPath);
					OnUpdateReady?.Invoke(downloadPath);
					Log("OnUpdateReady returned");
				}
			}
			catch (Exception ex)
			{
				Log($"DownloadAndApply EXCEPTION: {ex}");
				OnError?.Invoke($"Download failed: {ex.Message}");
			}
			finally
			{
				IsUpdateActive = false;
			}
		}

		public ApplyUpdateResult ApplyUpdate(string downloadedPath, string? newVersion = null, bool force = false)
		{
			// Shutdown and the session callbacks are expected on the UI thread; calls from
			// elsewhere are rejected before any state changes.
			if (!_ui.IsAvailable || !_ui.CheckAccess())
				throw new InvalidOperationException("ApplyUpdate must be called on the UI thread.");

			// Keep IsUpdateActive=true through the Shutdown phase; it is released
			// in the finally block if Shutdown is never reached.
			IsUpdateActive = true;
			bool appShutdownTriggered = false;
			try
			{
				// Gate: if any session is actively processing AND the caller did
				// NOT explicitly request a force update, notify the user and
				// cancel this request.
				var getProcessing = GetProcessingSessions;
				// Read once into a local so a concurrent reassignment cannot change it between the
				// null check and the call.
				var processing = getProcessing?.Invoke();
				int totalProcessing = processing?.Count ?? 0;
				Log($"ApplyUpdate: force={force}, processingSessions={totalProcessing}");
				if (!force)
				{
					if (getProcessing is null)
					{
						Log("GetProcessingSessions not wired — treating as no active sessions");
					}
					else
					{
						if (processing != null && processing.Count > 0)
						{
							var displayNames = processing.Select(s => s.TabName).ToList();
							Log($"Update blocked by {totalProcessing} active session(s): {string.Join(", ", displayNames)}");
							OnUpdateBlockedByActivity?.Invoke(displayNames);
							// Returns before any script is written; the finally block clears
							// IsUpdateActive.
							return ApplyUpdateResult.BlockedByActivity;  // gate caller behind the return value
						}
						Log("Update proceeding (no active sessions)");
					}
				}
				else
				{
					// Force update — cancel all active sessions before the batch
					// script kills the process.
					var forceStop = ForceStopAllSessions;
					if (forceStop is not null)
					{
						Log("[force-stop] Force-update requested — cancelling all active sessions");
						var sw = Stopwatch.StartNew();
						try
						{
							// Runs synchronously on the UI thread. A throwing callback is logged
							// and the update continues regardless.
							forceStop();
						}
						catch (Exception ex)
						{
							Log("[force-stop] Error during session cancellation: " + ex.Message);
						}
						sw.Stop();
						Log($"[force-stop] Force-stop completed in {sw.ElapsedMilliseconds}ms, proceeding with update");
					}
					else
					{
						Log("[force-stop] ForceStopAllSessions not wired — skipping managed cancellation");
					}
				}

				// Aborts before any file is written; nothing to undo.
				var processPath = Environment.ProcessPath;
				if (string.IsNullOrEmpty(processPath))
				{
					Log("ApplyUpdate ABORT: ProcessPath is null/empty");
					return ApplyUpdateResult.Failed;
				}
				int currentPid = Environment.ProcessId;
				bool isFolder = Directory.Exists(downloadedPath);
				Log($"currentExe={processPath}, pid={currentPid}, isFolder={isFolder}");

				string batchPath = Path.Combine(UpdatesDir, "update.cmd");
				// Same file as UpdateLogPath, so script output and the C# log lines interleave in
				// one update.log.
				string logPath = Path.Combine(UpdatesDir, "update.log");
				// Sanitize version label before embedding in batch script
				string safeVersion = SanitizeVersionLabel(newVersion ?? "unknown");

				// Resolve the source EXE: for zip/folder updates it lives inside downloadedPath
				// (the extract dir) + "\IBraveLor.exe"; for bare-exe updates downloadedPath IS the
				// exe. Resolve once so both the script build and the pre-launch check below use
				// the same path.
				string rawSourceExe = isFolder
					? Path.Combine(downloadedPath, "QuaraLia.exe")
					: downloadedPath;

				// runtimes/ subfolder must travel with the new exe (native DLLs such as
				// Whisper and ONNX Runtime). Detect the subfolder structurally and emit a
				// batch-copy block right after the main EXE copy. Skip silently when absent.
				string? sourceRuntimesDir = isFolder ? Path.Combine(downloadedPath, "runtimes") : null;
				// Absent runtimes/ means every runtimes block below is the empty string.
				bool hasRuntimesDir = sourceRuntimesDir != null && Directory.Exists(sourceRuntimesDir);

				// headless/ subfolder carries quaralia-headless.exe (the control-plane host
				// + its deps) alongside the main exe. Non-fatal — the new exe falls back to
				// in-process mode when the host is absent. Detected alongside runtimes/.
				string? sourceHeadlessDir = isFolder ? Path.Combine(downloadedPath, "headless") : null;
				// headless/ blocks only warn on failure and never jump to rollback.
				bool hasHeadlessDir = sourceHeadlessDir != null && Directory.Exists(sourceHeadlessDir);

				// Pre-launch source check — critical safeguard.
				bool srcExists = File.Exists(rawSourceExe);
				long srcSize = srcExists ? new FileInfo(rawSourceExe).Length : 0;
				Log($"rawSourceExe={rawSourceExe}, exists={srcExists}, size={srcSize}, hasRuntimes={hasRuntimesDir}, hasHeadless={hasHeadlessDir}");
				if (isFolder)
				{
					try
					{
						var topLevel = Directory.GetFiles(downloadedPath, "*", SearchOption.TopDirectoryOnly);
						Log("Source dir top-level files: " + string.Join(", ", topLevel.Select(Path.GetFileName)));
					}
					catch (Exception ex) { Log("Cannot list source dir: " + ex.Message); }
				}

				// A "bridge" update is the transition where the running process's exe name
				// differs from the new exe name (ClaudeCodeWin.exe → QuaraLia.exe). On a
				// bridge the batch script must:
				//   1) back up, then install + run as QuaraLia.exe (the new name), and
				//   2) delete the original exe once the new exe is healthy,
				//      and retire the old ClaudeCodeWin.* shortcuts.
				// Detection is purely structural — no version-number parsing.
				bool isBridgeUpdate = !string.Equals(
					Path.GetFileNameWithoutExtension(processPath!), "QuaraLia",
					StringComparison.OrdinalIgnoreCase);

				// The exe the new version is installed as — only differs from processPath on a bridge.
				string newExeTargetPath = isBridgeUpdate
					? Path.Combine(Path.GetDirectoryName(processPath!)!, "QuaraLia.exe")
					: processPath!;
				// runtimes/ and headless/ are placed next to the installed exe. On a bridge update
				// that is the directory of the new name, which is the same directory as the old
				// exe.
				string exeDirectory = Path.GetDirectoryName(newExeTargetPath)!;

				// The backup always sits beside the running exe, even on a bridge, because it is a
				// copy of the old file.
				string backupPath = SanitizeBatchPath(processPath + ".bak");
				string successMarkerPath = SanitizeBatchPath(SuccessMarkerPath);
				string rollbackMarkerPath = SanitizeBatchPath(RollbackMarkerPath);

				string sanitizedSrc = SanitizeBatchPath(rawSourceExe);     // source — from zip extract
				string sanitizedTarget = SanitizeBatchPath(newExeTargetPath); // target — new exe name

				// Paths for runtimes/ AND headless/ copy blocks. Empty string when the
				// corresponding source folder is absent. headless/ backup and copy are
				// non-fatal — on failure the cmd echoes a WARNING and continues, so the
				// new exe falls back to in-process mode instead of rolling back.
				string sanitizedSourceRuntimesDir = hasRuntimesDir ? SanitizeBatchPath(sourceRuntimesDir!) : "";
				string sanitizedTargetRuntimesDir = SanitizeBatchPath(Path.Combine(exeDirectory, "runtimes"));
				string sanitizedSourceHeadlessDir = hasHeadlessDir ? SanitizeBatchPath(sourceHeadlessDir!) : "";
				string sanitizedTargetHeadlessDir = SanitizeBatchPath(Path.Combine(exeDirectory, "headless"));

				// Path removed by the script's cleanup step.
				string sanitizedCleanupPath = SanitizeBatchPath(downloadedPath);

				// From here on processPath holds batch-escaped text with quotes removed and
				// percent signs doubled, so it must only be embedded in the script, never used
				// again as a file-system path in C#.
				processPath = SanitizeBatchPath(processPath);

				// PowerShell -Command embedded in a .cmd file needs single-quote escaping (not backtick —
				// backtick-escaping only works from a real shell, not cmd.exe). Only the exe path is
				// embedded in PS strings below; escape it once here.
				string safeNewExeForPs = newExeTargetPath.Replace("'", "''");
				// SanitizeBatchPath doubles percent signs because cmd expands %name% in script
				// text; "C:\50%\x" becomes "C:\50%%\x", which cmd reads back as "C:\50%\x".
				string sanitizedLogPath = SanitizeBatchPath(logPath);
				string sanitizedUpdatesDir = SanitizeBatchPath(UpdatesDir);

				// Runtimes copy + backup blocks — emitted only when hasRuntimesDir.
				string runtimesCopyBlock = hasRuntimesDir
					? $"""

REM Copy native DLLs (Whisper, ONNX Runtime, etc.)
xcopy /E /Y /I "{sanitizedSourceRuntimesDir}" "{sanitizedTargetRuntimesDir}" >> "{sanitizedLogPath}" 2>&1
if errorlevel 1 goto rollback
"""
					: "";

				// Backup failure for runtimes jumps to rollback, unlike the headless backup, which
				// only warns.
				string runtimesBackupBlock = hasRuntimesDir
					? $"""

REM Backup runtimes
if exist "{sanitizedTargetRuntimesDir}" (
    xcopy /E /Y /I "{sanitizedTargetRuntimesDir}" "{sanitizedTargetRuntimesDir}.bak" >> "{sanitizedLogPath}" 2>&1
    if errorlevel 1 goto rollback
)
"""
					: "";

				// The .bak folder is deleted only if restoring from it succeeded, so a failed
				// restore keeps the backup.
				string runtimesRollbackBlock = hasRuntimesDir
					? $"""

if exist "{sanitizedTargetRuntimesDir}.bak" (
    if exist "{sanitizedTargetRuntimesDir}" (
        rmdir /S /Q "{sanitizedTargetRuntimesDir}" >> "{sanitizedLogPath}" 2>&1
        if exist "{sanitizedTargetRuntimesDir}" (
            echo [%date% %time%] [CMD] WARNING: Failed to remove runtimes dir, rollback may be incomplete >> "{sanitizedLogPath}"
        )
    )
    xcopy /E /Y /I "{sanitizedTargetRuntimesDir}.bak" "{sanitizedTargetRuntimesDir}" >> "{sanitizedLogPath}" 2>&1
    if not errorlevel 1 rmdir /S /Q "{sanitizedTargetRuntimesDir}.bak" >> "{sanitizedLogPath}" 2>&1
)
"""
					: "";

				string runtimesSuccessBlock = hasRuntimesDir
					? $"""

if exist "{sanitizedTargetRuntimesDir}.bak" rmdir /S /Q "{sanitizedTargetRuntimesDir}.bak" >> "{sanitizedLogPath}" 2>&1
"""
					: "";

				// headless/ copy + backup blocks — emitted only when hasHeadlessDir.
				// Non-fatal: copy/backup failure prints a WARNING and continues (rather
				// than taking goto rollback the way the main exe one does), since the
				// new exe falls back to in-process mode when the host is missing.
				string headlessCopyBlock = hasHeadlessDir
					? $"""

REM Copy headless control-plane host (quaralia-headless.exe + deps).
REM Non-critical: on failure warn and continue (app uses in-process fallback).
xcopy /E /Y /I "{sanitizedSourceHeadlessDir}" "{sanitizedTargetHeadlessDir}" >> "{sanitizedLogPath}" 2>&1
if errorlevel 1 echo [%date% %time%] [CMD] WARNING: headless copy failed - continuing, app will use in-process fallback >> "{sanitizedLogPath}"
"""
					: "";

				string headlessBackupBlock = hasHeadlessDir
					? $"""

REM Backup headless host (non-critical — skip backup on failure rather than abort)
if exist "{sanitizedTargetHeadlessDir}" (
    xcopy /E /Y /I "{sanitizedTargetHeadlessDir}" "{sanitizedTargetHeadlessDir}.bak" >> "{sanitizedLogPath}" 2>&1
    if errorlevel 1 echo [%date% %time%] [CMD] WARNING: headless backup failed - continuing >> "{sanitizedLogPath}"
)
"""
					: "";

				string headlessRollbackBlock = hasHeadlessDir
					? $"""

if exist "{sanitizedTargetHeadlessDir}.bak" (
    if exist "{sanitizedTargetHeadlessDir}" (
        rmdir /S /Q "{sanitizedTargetHeadlessDir}" >> "{sanitizedLogPath}" 2>&1
        if exist "{sanitizedTargetHeadlessDir}" (
            echo [%date% %time%] [CMD] WARNING: Failed to remove headless dir, rollback may be incomplete >> "{sanitizedLogPath}"
        )
    )
    xcopy /E /Y /I "{sanitizedTargetHeadlessDir}.bak" "{sanitizedTargetHeadlessDir}" >> "{sanitizedLogPath}" 2>&1
    if not errorlevel 1 rmdir /S /Q "{sanitizedTargetHeadlessDir}.bak" >> "{sanitizedLogPath}" 2>&1
)
"""
					: "";

				string headlessSuccessBlock = hasHeadlessDir
					? $"""

if exist "{sanitizedTargetHeadlessDir}.bak" rmdir /S /Q "{sanitizedTargetHeadlessDir}.bak" >> "{sanitizedLogPath}" 2>&1
"""
					: "";

				// The folder case removes the whole extract directory, the bare case only the
				// downloaded exe.
				string cleanupCmd = isFolder
					? $"rmdir /S /Q \"{sanitizedCleanupPath}\" >> \"{sanitizedLogPath}\" 2>&1"  // directory
					: $"del \"{sanitizedCleanupPath}\" >> \"{sanitizedLogPath}\" 2>&1";           // single exe

				// Rules shared by both scripts. A backup failure relaunches the old exe and skips
				// rollback. The success marker is cleared before launch, so only a marker written
				// by the new process counts. The health check polls up to 20 times about 1 second
				// apart: the marker means success, and a vanished process means rollback. If the
				// process is still alive when the countdown ends, that also counts as success.
				// Rollback writes the version label to the rollback marker before relaunching the
				// old exe. Cleanup always removes the download.
				string updateCmd;
				// Bridge installs to a second path, so the original exe stays in place until
				// success and no copy retry is needed. Rollback deletes the new exe rather than
				// restoring the backup. Inside the standard script, install retries 5 times 3
				// seconds apart and compares file sizes. Rollback there retries 3 times 2 seconds
				// apart. The "copy /b x+,," lines only touch shortcut timestamps so ie4uinit picks
				// up the new icon.
				if (isBridgeUpdate)
				{
					// ====================================================
					// Bridge script — ClaudeCodeWin.exe → QuaraLia.exe
					// ====================================================
					// Deltas vs. the standard script:
					//   * The new exe is installed under the new name; on success the
					//     ORIGINAL exe (processPath) is deleted.
					//   * New QuaraLia.lnk shortcuts are created (desktop + Start Menu)
					//     and the old ClaudeCodeWin.lnk shortcuts are removed.
					//   * The backup is removed on success and on rollback.
					updateCmd = $$"""
@echo off
setlocal enabledelayedexpansion
echo [%date% %time%] [CMD] Bridge update started for {{safeVersion}} >> "{{sanitizedLogPath}}"
echo [%date% %time%] [CMD] Source EXE: {{sanitizedSrc}} >> "{{sanitizedLogPath}}"
echo [%date% %time%] [CMD] Target EXE: {{sanitizedTarget}} >> "{{sanitizedLogPath}}"
echo [%date% %time%] [CMD] Bridge from: {{processPath}} >> "{{sanitizedLogPath}}"

REM Check source BEFORE waiting for process exit
if exist "{{sanitizedSrc}}" (
    echo [%date% %time%] [CMD] Source exists at script start >> "{{sanitizedLogPath}}"
    for %%A in ("{{sanitizedSrc}}") do echo [%date% %time%] [CMD] Source size at start: %%~zA bytes >> "{{sanitizedLogPath}}"
) else (
    echo [%date% %time%] [CMD] WARNING: Source MISSING at script start! >> "{{sanitizedLogPath}}"
    dir "{{sanitizedCleanupPath}}" >> "{{sanitizedLogPath}}" 2>&1
)

REM Force-kill all QuaraLia instances (managed code already cancelled sessions)
taskkill /F /IM QuaraLia.exe >> "{{sanitizedLogPath}}" 2>&1
taskkill /F /IM ClaudeCodeWin.exe /T >> "{{sanitizedLogPath}}" 2>&1
timeout /t 2 /nobreak >> "{{sanitizedLogPath}}" 2>&1
echo [%date% %time%] [CMD] Post-taskkill wait complete >> "{{sanitizedLogPath}}"

REM Check source AFTER process exit
if exist "{{sanitizedSrc}}" (
    echo [%date% %time%] [CMD] Source exists after process exit >> "{{sanitizedLogPath}}"
    for %%A in ("{{sanitizedSrc}}") do echo [%date% %time%] [CMD] Source size after exit: %%~zA bytes >> "{{sanitizedLogPath}}"
) else (
    echo [%date% %time%] [CMD] CRITICAL: Source GONE after process exit! >> "{{sanitizedLogPath}}"
    echo [%date% %time%] [CMD] Listing parent dir: >> "{{sanitizedLogPath}}"
    dir "{{sanitizedCleanupPath}}" >> "{{sanitizedLogPath}}" 2>&1
    echo [%date% %time%] [CMD] Listing updates dir: >> "{{sanitizedLogPath}}"
    dir "{{sanitizedUpdatesDir}}" >> "{{sanitizedLogPath}}" 2>&1
    goto rollback
)

REM Backup current version
copy /Y "{{processPath}}" "{{backupPath}}" >> "{{sanitizedLogPath}}" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] BACKUP FAILED >> "{{sanitizedLogPath}}"
    start "" "{{processPath}}"
    goto cleanup
)
{{runtimesBackupBlock}}
{{headlessBackupBlock}}
REM Re-kill before install copy
taskkill /F /IM QuaraLia.exe >> "{{sanitizedLogPath}}" 2>&1
taskkill /F /IM ClaudeCodeWin.exe /T >> "{{sanitizedLogPath}}" 2>&1
timeout /t 1 /nobreak >> "{{sanitizedLogPath}}" 2>&1

REM Install as QuaraLia.exe (new name)
copy /Y "{{sanitizedSrc}}" "{{sanitizedTarget}}" >> "{{sanitizedLogPath}}" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] BRIDGE INSTALL FAILED >> "{{sanitizedLogPath}}"
    start "" "{{processPath}}"
    goto cleanup
)
echo [%date% %time%] [CMD] EXE installed >> "{{sanitizedLogPath}}"
{{runtimesCopyBlock}}
{{headlessCopyBlock}}
REM Create new shortcuts via PowerShell
powershell -NoProfile -Command "$ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut([IO.Path]::Combine([Environment]::GetFolderPath('Desktop'), 'QuaraLia.lnk')); $s.TargetPath = '{{safeNewExeForPs}}'; $s.Save()"
powershell -NoProfile -Command "$d = [IO.Path]::Combine([Environment]::GetFolderPath('Programs'), 'QuaraLia'); New-Item -ItemType Directory -Force -Path $d | Out-Null; $ws = New-Object -ComObject WScript.Shell; $s = $ws.CreateShortcut([IO.Path]::Combine($d, 'QuaraLia.lnk')); $s.TargetPath = '{{safeNewExeForPs}}'; $s.Save()"

REM Remove old shortcuts
if exist "%USERPROFILE%\Desktop\ClaudeCodeWin.lnk" del "%USERPROFILE%\Desktop\ClaudeCodeWin.lnk" >> "{{sanitizedLogPath}}" 2>&1
if exist "%APPDATA%\Microsoft\Windows\Start Menu\Programs\ClaudeCodeWin\ClaudeCodeWin.lnk" (
    del "%APPDATA%\Microsoft\Windows\Start Menu\Programs\ClaudeCodeWin\ClaudeCodeWin.lnk" >> "{{sanitizedLogPath}}" 2>&1
    rmdir "%APPDATA%\Microsoft\Windows\Start Menu\Programs\ClaudeCodeWin" >> "{{sanitizedLogPath}}" 2>&1
)
if exist "%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup\ClaudeCodeWin.lnk" del "%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup\ClaudeCodeWin.lnk" >> "{{sanitizedLogPath}}" 2>&1

REM Flush icon cache
ie4uinit.exe -show >> "{{sanitizedLogPath}}" 2>&1

REM Clear stale marker
if exist "{{successMarkerPath}}" del "{{successMarkerPath}}" >> "{{sanitizedLogPath}}" 2>&1

REM Launch new QuaraLia.exe
echo [%date% %time%] [CMD] Launching new version (bridge) >> "{{sanitizedLogPath}}"
start "" "{{sanitizedTarget}}" --after-update

REM Health check
set /a "countdown=20"
:healthcheck
if exist "{{successMarkerPath}}" (
    echo [%date% %time%] [CMD] Marker found - success >> "{{sanitizedLogPath}}"
    goto success
)
tasklist /FI "IMAGENAME eq QuaraLia.exe" 2>&1 | %SystemRoot%\System32\find.exe /i "QuaraLia.exe" >> "{{sanitizedLogPath}}" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] Process not found at countdown=!countdown! - ROLLBACK >> "{{sanitizedLogPath}}"
    goto rollback
)
timeout /t 1 /nobreak >> "{{sanitizedLogPath}}" 2>&1
set /a "countdown-=1"
if !countdown! gtr 0 goto healthcheck
echo [%date% %time%] [CMD] Timeout reached, process alive - success >> "{{sanitizedLogPath}}"
goto success

:rollback
REM Bridge rollback: remove failed QuaraLia.exe, keep original ClaudeCodeWin.exe intact
echo [%date% %time%] [CMD] Bridge rolling back >> "{{sanitizedLogPath}}"
del "{{sanitizedTarget}}" >> "{{sanitizedLogPath}}" 2>&1
del "{{backupPath}}" >> "{{sanitizedLogPath}}" 2>&1
{{runtimesRollbackBlock}}
{{headlessRollbackBlock}}
(echo {{safeVersion}})> "{{rollbackMarkerPath}}"
echo [%date% %time%] [CMD] Bridge rollback complete >> "{{sanitizedLogPath}}"
start "" "{{processPath}}"
goto cleanup

:success
echo [%date% %time%] [CMD] Bridge update successful >> "{{sanitizedLogPath}}"
REM Delete old ClaudeCodeWin.exe now that QuaraLia.exe is running
del "{{processPath}}" >> "{{sanitizedLogPath}}" 2>&1
del "{{backupPath}}" >> "{{sanitizedLogPath}}" 2>&1
del "{{successMarkerPath}}" >> "{{sanitizedLogPath}}" 2>&1
{{runtimesSuccessBlock}}
{{headlessSuccessBlock}}
:cleanup
{{cleanupCmd}}
del "%~f0" >> "{{sanitizedLogPath}}" 2>&1
""";
				}
				else
				{
					// ====================================================
					// Standard script — same exe name, in-place copy with retry
					// ====================================================
					updateCmd = $$"""
@echo off
setlocal enabledelayedexpansion
echo [%date% %time%] [CMD] Update script started for {{safeVersion}} >> "{{sanitizedLogPath}}"
echo [%date% %time%] [CMD] Source EXE: {{sanitizedSrc}} >> "{{sanitizedLogPath}}"
echo [%date% %time%] [CMD] Target EXE: {{processPath}} >> "{{sanitizedLogPath}}"
echo [%date% %time%] [CMD] Cleanup path: {{sanitizedCleanupPath}} >> "{{sanitizedLogPath}}"

REM Check source BEFORE waiting for process exit
if exist "{{sanitizedSrc}}" (
    echo [%date% %time%] [CMD] Source exists at script start >> "{{sanitizedLogPath}}"
    for %%A in ("{{sanitizedSrc}}") do echo [%date% %time%] [CMD] Source size at start: %%~zA bytes >> "{{sanitizedLogPath}}"
) else (
    echo [%date% %time%] [CMD] WARNING: Source MISSING at script start! >> "{{sanitizedLogPath}}"
    dir "{{sanitizedCleanupPath}}" >> "{{sanitizedLogPath}}" 2>&1
)

REM Force-kill all QuaraLia instances (managed code already cancelled sessions)
taskkill /F /IM QuaraLia.exe >> "{{sanitizedLogPath}}" 2>&1
taskkill /F /IM ClaudeCodeWin.exe /T >> "{{sanitizedLogPath}}" 2>&1
timeout /t 2 /nobreak >> "{{sanitizedLogPath}}" 2>&1
echo [%date% %time%] [CMD] Post-taskkill wait complete >> "{{sanitizedLogPath}}"

REM Clean up stale .new file (after process exit so file is not locked)
if exist "{{sanitizedTarget}}.new" (
    del "{{sanitizedTarget}}.new" >> "{{sanitizedLogPath}}" 2>&1
    if exist "{{sanitizedTarget}}.new" (
        echo [%date% %time%] [CMD] WARNING: Failed to delete stale .new file >> "{{sanitizedLogPath}}"
    ) else (
        echo [%date% %time%] [CMD] Cleaned up stale .new file >> "{{sanitizedLogPath}}"
    )
)

REM Check source AFTER process exit — did shutdown delete it?
if exist "{{sanitizedSrc}}" (
    echo [%date% %time%] [CMD] Source exists after process exit >> "{{sanitizedLogPath}}"
    for %%A in ("{{sanitizedSrc}}") do echo [%date% %time%] [CMD] Source size after exit: %%~zA bytes >> "{{sanitizedLogPath}}"
) else (
    echo [%date% %time%] [CMD] CRITICAL: Source GONE after process exit! >> "{{sanitizedLogPath}}"
    echo [%date% %time%] [CMD] Listing parent dir: >> "{{sanitizedLogPath}}"
    dir "{{sanitizedCleanupPath}}" >> "{{sanitizedLogPath}}" 2>&1
    echo [%date% %time%] [CMD] Listing updates dir: >> "{{sanitizedLogPath}}"
    dir "{{sanitizedUpdatesDir}}" >> "{{sanitizedLogPath}}" 2>&1
    goto rollback
)

REM Backup current version
echo [%date% %time%] [CMD] Creating backup... >> "{{sanitizedLogPath}}"
copy /Y "{{processPath}}" "{{backupPath}}" >> "{{sanitizedLogPath}}" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] BACKUP FAILED >> "{{sanitizedLogPath}}"
    start "" "{{processPath}}"
    goto cleanup
)
echo [%date% %time%] [CMD] Backup created >> "{{sanitizedLogPath}}"
{{runtimesBackupBlock}}
{{headlessBackupBlock}}
REM Install new version (direct copy with retry)
set /a "retries=0"
:install_retry
set /a "retries+=1"
echo [%date% %time%] [CMD] === Copy attempt !retries! of 5 === >> "{{sanitizedLogPath}}"

REM Re-kill any instances that may have started between retries
taskkill /F /IM QuaraLia.exe >> "{{sanitizedLogPath}}" 2>&1
taskkill /F /IM ClaudeCodeWin.exe /T >> "{{sanitizedLogPath}}" 2>&1
timeout /t 1 /nobreak >> "{{sanitizedLogPath}}" 2>&1

REM Diagnostic: Does source file exist?
if not exist "{{sanitizedSrc}}" (
    echo [%date% %time%] [CMD] DIAG: Source NOT FOUND >> "{{sanitizedLogPath}}"
    dir "{{sanitizedCleanupPath}}" >> "{{sanitizedLogPath}}" 2>&1
    goto install_retry_wait
)
for %%A in ("{{sanitizedSrc}}") do (
    echo [%date% %time%] [CMD] DIAG: Source size=%%~zA bytes, attribs=%%~aA >> "{{sanitizedLogPath}}"
)

REM Diagnostic: Target state
if exist "{{processPath}}" (
    for %%B in ("{{processPath}}") do echo [%date% %time%] [CMD] DIAG: Target exists, size=%%~zB bytes, attribs=%%~aB >> "{{sanitizedLogPath}}"
) else (
    echo [%date% %time%] [CMD] DIAG: Target does not exist >> "{{sanitizedLogPath}}"
)

REM Copy source directly to target (process already stopped above)
copy /Y "{{sanitizedSrc}}" "{{processPath}}" >> "{{sanitizedLogPath}}" 2>&1
set "COPY_ERR=!errorlevel!"
if not "!COPY_ERR!"=="0" goto install_copy_failed

REM Verify target size matches source
for %%S in ("{{sanitizedSrc}}") do set "SRC_SIZE=%%~zS"
for %%T in ("{{processPath}}") do set "TGT_SIZE=%%~zT"
if not "!SRC_SIZE!"=="!TGT_SIZE!" (
    echo [%date% %time%] [CMD] DIAG: Size mismatch! source=!SRC_SIZE! target=!TGT_SIZE! >> "{{sanitizedLogPath}}"
    goto install_retry_wait
)
goto install_ok

:install_copy_failed
echo [%date% %time%] [CMD] DIAG: copy to target FAILED, errorlevel=!COPY_ERR! >> "{{sanitizedLogPath}}"
goto install_retry_wait

:install_retry_wait
echo [%date% %time%] [CMD] Attempt !retries! of 5 failed >> "{{sanitizedLogPath}}"
if !retries! lss 5 (
    echo [%date% %time%] [CMD] Waiting 3 seconds before retry... >> "{{sanitizedLogPath}}"
    timeout /t 3 /nobreak >> "{{sanitizedLogPath}}" 2>&1
    goto install_retry
)
echo [%date% %time%] [CMD] INSTALL FAILED after 5 attempts >> "{{sanitizedLogPath}}"
goto rollback
:install_ok
echo [%date% %time%] [CMD] Copy succeeded on attempt !retries! >> "{{sanitizedLogPath}}"
for %%A in ("{{processPath}}") do echo [%date% %time%] [CMD] Target size: %%~zA bytes >> "{{sanitizedLogPath}}"
if !retries! gtr 1 (
    echo [%date% %time%] [CMD] WARNING: Required !retries! attempts >> "{{sanitizedLogPath}}"
)
{{runtimesCopyBlock}}
{{headlessCopyBlock}}
REM Flush icon cache
ie4uinit.exe -show >> "{{sanitizedLogPath}}" 2>&1
for %%s in (
    "%USERPROFILE%\Desktop\QuaraLia.lnk"
    "%APPDATA%\Microsoft\Windows\Start Menu\Programs\QuaraLia\QuaraLia.lnk"
    "%APPDATA%\Microsoft\Windows\Start Menu\Programs\Startup\QuaraLia.lnk"
) do (
    if exist %%s copy /b %%s+,, %%s >> "{{sanitizedLogPath}}" 2>&1
)

REM Clear stale marker
if exist "{{successMarkerPath}}" del "{{successMarkerPath}}" >> "{{sanitizedLogPath}}" 2>&1

REM Launch new version
echo [%date% %time%] [CMD] Launching new version >> "{{sanitizedLogPath}}"
start "" "{{sanitizedTarget}}" --after-update

REM Health check
set /a "countdown=20"
:healthcheck
if exist "{{successMarkerPath}}" (
    echo [%date% %time%] [CMD] Marker found - success >> "{{sanitizedLogPath}}"
    goto success
)
tasklist /FI "IMAGENAME eq QuaraLia.exe" 2>&1 | %SystemRoot%\System32\find.exe /i "QuaraLia.exe" >> "{{sanitizedLogPath}}" 2>&1
if errorlevel 1 (
    echo [%date% %time%] [CMD] Process not found at countdown=!countdown! - ROLLBACK >> "{{sanitizedLogPath}}"
    goto rollback
)
timeout /t 1 /nobreak >> "{{sanitizedLogPath}}" 2>&1
set /a "countdown-=1"
if !countdown! gtr 0 goto healthcheck
echo [%date% %time%] [CMD] Timeout reached, process alive - success >> "{{sanitizedLogPath}}"
goto success

:rollback
echo [%date% %time%] [CMD] Rolling back to backup >> "{{sanitizedLogPath}}"
if not exist "{{backupPath}}" (
    echo [%date% %time%] [CMD] CRITICAL: Backup file missing, cannot rollback >> "{{sanitizedLogPath}}"
    goto cleanup
)
set /a "rb_retries=0"
:rollback_retry
set /a "rb_retries+=1"
copy /Y "{{backupPath}}" "{{processPath}}" >> "{{sanitizedLogPath}}" 2>&1
if not errorlevel 1 goto rollback_ok
echo [%date% %time%] [CMD] Rollback copy failed, attempt !rb_retries! of 3 >> "{{sanitizedLogPath}}"
if !rb_retries! lss 3 (
    timeout /t 2 /nobreak >> "{{sanitizedLogPath}}" 2>&1
    goto rollback_retry
)
echo [%date% %time%] [CMD] ROLLBACK FAILED after 3 attempts >> "{{sanitizedLogPath}}"
goto cleanup
:rollback_ok
echo [%date% %time%] [CMD] Rollback succeeded >> "{{sanitizedLogPath}}"
{{runtimesRollbackBlock}}
{{headlessRollbackBlock}}
(echo {{safeVersion}})> "{{rollbackMarkerPath}}"
echo [%date% %time%] [CMD] Rollback complete, launching old version >> "{{sanitizedLogPath}}"
start "" "{{processPath}}"
REM Clean up backup after successful rollback
del "{{backupPath}}" >> "{{sanitizedLogPath}}" 2>&1
goto cleanup

:success
echo [%date% %time%] [CMD] Update successful >> "{{sanitizedLogPath}}"
del "{{backupPath}}" >> "{{sanitizedLogPath}}" 2>&1
del "{{successMarkerPath}}" >> "{{sanitizedLogPath}}" 2>&1
{{runtimesSuccessBlock}}
{{headlessSuccessBlock}}
:cleanup
echo [%date% %time%] [CMD] Cleanup: deleting extract dir >> "{{sanitizedLogPath}}"
{{cleanupCmd}}
echo [%date% %time%] [CMD] Script complete >> "{{sanitizedLogPath}}"
del "%~f0" >> "{{sanitizedLogPath}}" 2>&1
""";
				}

				// cmd.exe needs CRLF but the raw string uses LF — normalize
				updateCmd = updateCmd.Replace("\r\n", "\n").Replace("\n", "\r\n");

				// Length is measured after CRLF normalization, so it matches the bytes-per-char
				// count written.
				Log($"Writing update.cmd ({updateCmd.Length} chars), isBridge={isBridgeUpdate}");
				File.WriteAllText(batchPath, updateCmd);
				// The script deletes itself at the end via del "%~f0", so this copy is the only
				// record of what ran afterwards. Failure to copy is ignored.
				try { File.Copy(batchPath, Path.Combine(UpdatesDir, "update-script-copy.cmd"), overwrite: true); } catch { }

				// Pre-launch source check — critical safeguard.
				// Log whether the zip source still exists right before we spawn the script.
				bool preLaunchSrcExists = File.Exists(rawSourceExe);
				long preLaunchSrcSize = 0;
				// A file that vanishes between the Exists check and FileInfo leaves the size at 0
				// instead of aborting.
				try { preLaunchSrcSize = preLaunchSrcExists ? new FileInfo(rawSourceExe).Length : 0; } catch { }
				Log($"Pre-launch source check: exists={preLaunchSrcExists}, size={preLaunchSrcSize}");

				Log("Launching cmd.exe for update script");
				// The script is started and not awaited; it outlives this process. It must be
				// launched before Shutdown, because its first steps are to taskkill every instance
				// by image name and wait 2 seconds for the files to unlock.
				Process.Start(new ProcessStartInfo
				{
					FileName = "cmd.exe",
					Arguments = $"/c \"{batchPath}\"",
					CreateNoWindow = true,
					UseShellExecute = false,
				});

				// No cleanup of the extract dir here — the batch script handles it
				// after the copy completes.

				Log("Calling IAppLifetime.Shutdown()");
				// Never reset in this class; it stays true for the rest of the process so shutdown
				// code can tell an update restart from a normal exit.
				IsRestartingForUpdate = true;
				// Set before Shutdown, so if Shutdown throws, the finally block leaves
				// IsUpdateActive true while the script is already running.
				appShutdownTriggered = true;
				_appLifetime.Shutdown(0);
				// Means shutdown was requested, not that the new version is running; the script
				// decides that.
				return ApplyUpdateResult.Applied;
			}
			finally
			{
				// If we didn't reach Shutdown, release the guard now.
				if (!appShutdownTriggered)
					IsUpdateActive = false;
			}
		}

		/// <summary>
		/// Spaces and shell symbols are removed, not escaped; for example "1.2.3 &amp; del x"
		/// becomes "1.2.3delx". An input of only such characters yields an empty label.
		/// </summary>
		private static string SanitizeVersionLabel(string label)
		{
			// Only allow alphanumerics, dots, dashes and underscores — strip anything
			// that could act as a batch-script command separator.
			return new string(label.Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_').ToArray());
		}

		// Sanitize file paths for batch script injection prevention
		private static string SanitizeBatchPath(string path)
		{
			// Strip characters that can form command injection in a cmd.exe batch
			// script: embedded double quotes, embedded CR/LF, and escape the cmd
			// percent-expansion metachar.
			path = path.Replace("\r", "").Replace("\n", "");
			// Quotes are removed so a path cannot close the double quotes that surround it in the
			// script.
			path = path.Replace("\"", "");
			path = path.Replace("%", "%%");
			return path;
		}

		private static async Task<string> ComputeSha256Async(string filePath)
		{
			// Produces 64 lowercase hex characters; the caller compares case-insensitively, so an
			// uppercase manifest hash still matches.
			using var stream = File.OpenRead(filePath);
			var hash = await SHA256.HashDataAsync(stream, default).ConfigureAwait(false);
			return Convert.ToHexStringLower(hash);
		}

		/// <summary>
		/// System.Version compares components numerically, so 1.10.0 is newer than 1.9.0. A label
		/// with a suffix such as "1.4.2-beta" fails TryParse and is never reported as newer, nor is
		/// anything when the local version is unparseable.
		/// </summary>
		internal static bool IsNewerVersion(string remote, string local)
		{
			return System.Version.TryParse(remote, out var r)
				&& System.Version.TryParse(local, out var l)
				&& r > l;
		}
	}

	public record VersionInfo(string Version, string DownloadUrl, string Sha256, string? ReleaseNotes = null);
	// The version.json schema is FLAT: {schemaVersion, version, released, releaseNotes,
	// assets:{win-x64:{url,sha256}}}. Per-channel URL flip comes from UpdateService.UpdateChannel.
	public record VersionManifest(
		string? SchemaVersion,
		string? Version,
		string? Released,
		string? ReleaseNotes,
		Dictionary<string, VersionAsset> Assets);
	/// <summary>
	/// Url and Sha256 are nullable because a manifest asset may omit either.
	/// </summary>
	public record VersionAsset(string? Url, string? Sha256);
}
