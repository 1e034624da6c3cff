namespace QuaraLia.Services;

using System;
using System.IO;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;

/// <summary>
/// Outcome of a single <c>schtasks.exe</c> run: whether it succeeded (zero exit code), the exit
/// code, and the combined output.
/// </summary>
public readonly record struct TaskOpResult(bool Ok, int ExitCode, string Output);

/// <summary>
/// Thin indirection over the Windows Scheduled Tasks CLI, so
/// <see cref="HeadlessDaemonTaskRegistrar"/> can be tested without executing a real
/// <c>schtasks.exe</c>. Implementations never throw: a non-zero exit or a failed process start
/// surfaces as a failed result.
/// </summary>
public interface IScheduledTaskHost
{
	/// <summary>Runs <c>schtasks.exe /create /tn <paramref name="taskName"/> /xml <paramref name="xmlPath"/> /f</c>.</summary>
	Task<TaskOpResult> CreateOrUpdateAsync(string taskName, string xmlPath, CancellationToken ct);

	/// <summary>Runs <c>schtasks.exe /delete /tn <paramref name="taskName"/> /f</c>.</summary>
	Task<TaskOpResult> DeleteAsync(string taskName, CancellationToken ct);

	/// <summary>
	/// Runs <c>schtasks.exe /query /tn <paramref name="taskName"/></c>. Returns <see langword="true"/>
	/// only when the task exists — a non-zero exit (task absent, or schtasks itself unavailable) maps
	/// to <see langword="false"/>, never to a throw.
	/// </summary>
	Task<bool> ExistsAsync(string taskName, CancellationToken ct);
}

/// <summary>
/// The real <see cref="IScheduledTaskHost"/>, running the built-in <c>schtasks.exe</c> via
/// argv-safe <see cref="System.Diagnostics.ProcessStartInfo.ArgumentList"/>, with redirected
/// output and a bounded timeout. Never throws (a spawn failure or timeout surfaces as a failed
/// <see cref="TaskOpResult"/> carrying the exception text).
/// </summary>
public sealed class SchtasksHost : IScheduledTaskHost
{
	/// <summary>
	/// This bounds only the wait for exit, counted from after the process has started.
	/// </summary>
	private static readonly TimeSpan OpTimeout = TimeSpan.FromSeconds(30);

	/// <inheritdoc />
	public Task<TaskOpResult> CreateOrUpdateAsync(string taskName, string xmlPath, CancellationToken ct)
		=> RunAsync(new[] { "/create", "/tn", taskName, "/xml", xmlPath, "/f" }, ct);

	/// <inheritdoc />
	public Task<TaskOpResult> DeleteAsync(string taskName, CancellationToken ct)
		=> RunAsync(new[] { "/delete", "/tn", taskName, "/f" }, ct);

	/// <inheritdoc />
	public async Task<bool> ExistsAsync(string taskName, CancellationToken ct)
	{
		TaskOpResult result = await RunAsync(new[] { "/query", "/tn", taskName }, ct).ConfigureAwait(false);
		return result.Ok;
	}

	private static async Task<TaskOpResult> RunAsync(string[] args, CancellationToken ct)
	{
		System.Diagnostics.Process? proc = null;
		try
		{
			// Resolved from the system directory, never from the working directory.
			var psi = new System.Diagnostics.ProcessStartInfo(SystemPaths.SystemExe("schtasks.exe"))
			{
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false,
				CreateNoWindow = true,
			};
			foreach (string arg in args)
			{
				// Each argument is quoted on its own, so the task name with spaces stays a single
				// argument and no value can add a switch.
				psi.ArgumentList.Add(arg);
			}

			proc = System.Diagnostics.Process.Start(psi) ?? throw new InvalidOperationException("Process.Start returned null for schtasks.exe");
			// Both pipes are drained before waiting. Waiting first could leave schtasks blocked on
			// a full output pipe and never exiting.
			Task<string> stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
			Task<string> stderrTask = proc.StandardError.ReadToEndAsync(ct);
			// This fires on the caller's cancellation or after OpTimeout, whichever comes first.
			using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
			timeoutCts.CancelAfter(OpTimeout);
			await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
			string stdout = await stdoutTask.ConfigureAwait(false);
			string stderr = await stderrTask.ConfigureAwait(false);
			// Stdout comes first, then stderr, joined with no separator and trimmed.
			string combined = (stdout + stderr).Trim();
			// Ok means exit code zero. Any other code, including a task absent on query, is a
			// failed result.
			return new TaskOpResult(proc.ExitCode == 0, proc.ExitCode, combined);
		}
		catch (Exception ex)
		{
			// WaitForExit past the timeout (or any other start/read fault) — kill the hung
			// process before surfacing the failure.
			try
			{
				// proc is null when the start itself threw, so there is nothing to kill.
				if (proc is not null && !proc.HasExited)
				{
					proc.Kill(entireProcessTree: true);
				}
			}
			catch
			{
				// Already exited / already disposed / no permission — nothing more to do.
			}

			// Fail soft — a timeout or spawn fault must never crash the caller.
			return new TaskOpResult(false, -1, ex.Message);
		}
		finally
		{
			// Disposal runs after any kill attempt in the catch.
			proc?.Dispose();
		}
	}
}

/// <summary>
/// Builds the Task Scheduler XML registered at user logon by
/// <see cref="HeadlessDaemonTaskRegistrar"/>, pure string construction with no I/O.
/// </summary>
public static class HeadlessDaemonTaskXml
{
	/// <summary>
	/// Produces the XML document <c>schtasks.exe /create /xml</c> expects (UTF-16, as written
	/// by <see cref="HeadlessDaemonTaskRegistrar"/>). Every string interpolated into the
	/// document is XML-escaped first — a user profile path containing <c>&amp;</c> or a
	/// display name containing angle brackets must not be able to corrupt or alter the task
	/// definition's structure.
	/// </summary>
	/// <param name="currentUserName">Logon principal (<c>DOMAIN\User</c> or <c>User</c>).</param>
	/// <param name="exePath">Absolute path of the host executable to launch.</param>
	public static string Build(string currentUserName, string exePath)
	{
		// SecurityElement.Escape replaces <, >, &, " and ' with entities and returns null for null
		// input, which becomes empty here.
		string user = SecurityElement.Escape(currentUserName) ?? string.Empty;
		string exe = SecurityElement.Escape(exePath) ?? string.Empty;
		// GetDirectoryName gives null or empty when the path has no directory part. In that case
		// the WorkingDirectory element is left out below.
		string workDir = string.IsNullOrEmpty(exePath) ? string.Empty : SecurityElement.Escape(Path.GetDirectoryName(exePath)) ?? string.Empty;

		var sb = new StringBuilder();
		// The declared encoding must match the file's bytes, which is why the registrar writes the
		// file as UTF-16.
		sb.Append("<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n");
		sb.Append("<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\n");
		sb.Append("  <RegistrationInfo>\n");
		sb.Append("    <Description>QuaraLia headless daemon — starts the always-on host at user logon.</Description>\n");
		sb.Append("  </RegistrationInfo>\n");
		sb.Append("  <Triggers>\n");
		sb.Append("    <LogonTrigger>\n");
		sb.Append("      <Enabled>true</Enabled>\n");
		sb.Append("      <UserId>").Append(user).Append("</UserId>\n");
		sb.Append("    </LogonTrigger>\n");
		sb.Append("  </Triggers>\n");
		sb.Append("  <Principals>\n");
		sb.Append("    <Principal id=\"Author\">\n");
		// The same principal is used by the trigger and for running the action, so the host starts
		// only at that user's logon and runs as that user.
		sb.Append("      <UserId>").Append(user).Append("</UserId>\n");
		// InteractiveToken: the host runs in the user's interactive session.
		sb.Append("      <LogonType>InteractiveToken</LogonType>\n");
		// The task runs without elevation.
		sb.Append("      <RunLevel>LeastPrivilege</RunLevel>\n");
		sb.Append("    </Principal>\n");
		sb.Append("  </Principals>\n");
		sb.Append("  <Settings>\n");
		// A logon trigger that fires while the task is still running does not start a second
		// instance.
		sb.Append("    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>\n");
		sb.Append("    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>\n");
		sb.Append("    <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>\n");
		sb.Append("    <AllowHardTerminate>true</AllowHardTerminate>\n");
		// A start that was missed while the machine was unavailable runs as soon as it can.
		sb.Append("    <StartWhenAvailable>true</StartWhenAvailable>\n");
		sb.Append("    <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>\n");
		// Hidden only hides the task entry in the Task Scheduler UI.
		sb.Append("    <Hidden>true</Hidden>\n");
		sb.Append("    <Enabled>true</Enabled>\n");
		// PT0S = execution time limit disabled: the host is a long-running daemon that stays
		// up for the whole user session.
		sb.Append("    <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>\n");
		sb.Append("    <Priority>7</Priority>\n");
		sb.Append("    <RestartOnFailure>\n");
		// The task is restarted up to 3 times, one minute apart, after a failure.
		sb.Append("      <Interval>PT1M</Interval>\n");
		sb.Append("      <Count>3</Count>\n");
		sb.Append("    </RestartOnFailure>\n");
		sb.Append("  </Settings>\n");
		sb.Append("  <Actions Context=\"Author\">\n");
		sb.Append("    <Exec>\n");
		sb.Append("      <Command>").Append(exe).Append("</Command>\n");
		if (workDir.Length > 0)
		{
			sb.Append("      <WorkingDirectory>").Append(workDir).Append("</WorkingDirectory>\n");
		}

		sb.Append("    </Exec>\n");
		sb.Append("  </Actions>\n");
		sb.Append("</Task>\n");
		return sb.ToString();
	}
}

/// <summary>
/// Pure decision gate for whether the scheduled-task daemon should be (re-)registered at
/// startup, kept separate from <see cref="HeadlessDaemonTaskRegistrar"/> so it is unit-testable
/// with no I/O.
/// </summary>
public static class HeadlessDaemonTaskGate
{
	/// <param name="updateChannel">Normalized update channel id (e.g. <c>"beta"</c>).</param>
	/// <param name="useHeadlessControlPlane">Whether the headless control plane is enabled.</param>
	/// <returns>
	/// <see langword="true"/> only on the beta channel with the feature enabled.
	/// </returns>
	public static bool ShouldRegister(string updateChannel, bool useHeadlessControlPlane)
		=> updateChannel == "beta" && useHeadlessControlPlane;
}

/// <summary>
/// Installs, removes and probes the Task Scheduler task that starts the headless daemon at user
/// logon, via <c>schtasks.exe</c>. The task points at
/// <see cref="HeadlessLifecycleManager.StableSiblingExePath"/>.
/// </summary>
public sealed class HeadlessDaemonTaskRegistrar
{
	/// <summary>Exact Task Scheduler name of the logon task.</summary>
	public const string TaskName = "QuaraLia Headless Daemon";

	private readonly IScheduledTaskHost _host;
	private readonly Func<string> _currentUserName;
	private readonly Func<string> _exePath;
	private readonly Func<string, string> _writeTempXml;
	private readonly Action<string> _deleteTempFile;

	public HeadlessDaemonTaskRegistrar()
		: this(new SchtasksHost(), DefaultCurrentUserName, () => HeadlessLifecycleManager.StableSiblingExePath, DefaultWriteTempXml, DefaultDeleteTempFile)
	{
	}

	/// <summary>Test seam — all five external effects (schtasks, user identity, exe path, temp-file I/O) injected so no test ever reads the real environment or touches Task Scheduler.</summary>
	internal HeadlessDaemonTaskRegistrar(
		IScheduledTaskHost host,
		Func<string> currentUserName,
		Func<string> exePath,
		Func<string, string> writeTempXml,
		Action<string> deleteTempFile)
	{
		_host = host;
		_currentUserName = currentUserName;
		_exePath = exePath;
		_writeTempXml = writeTempXml;
		_deleteTempFile = deleteTempFile;
	}

	private static string DefaultCurrentUserName()
	{
		string domain = Environment.UserDomainName;
		string user = Environment.UserName;
		// An empty domain gives the bare user name, e.g. "User" rather than "\User".
		return string.IsNullOrEmpty(domain) ? user : domain + "\\" + user;
	}

	private static string DefaultWriteTempXml(string xml)
	{
		// A fresh GUID per call (32 hex digits with "N") means overlapping registrations never
		// share a file.
		string path = Path.Combine(Path.GetTempPath(), $"quaralia-headless-task-{Guid.NewGuid():N}.xml");
		File.WriteAllText(path, xml, Encoding.Unicode); // UTF-16 — matches the document's own encoding="UTF-16" declaration
		return path;
	}

	private static void DefaultDeleteTempFile(string path)
	{
		try
		{
			if (!string.IsNullOrEmpty(path))
			{
				File.Delete(path);
			}
		}
		catch
		{
			// Best-effort cleanup of a temp file — never throws.
		}
	}

	/// <summary>
	/// Idempotent: always (re)writes the XML and lets <c>schtasks /create /f</c> overwrite any
	/// prior registration, so a changed exe path is picked up. Soft-fails (never throws) on any
	/// I/O or <c>schtasks</c> failure, logging the failure and returning <see langword="false"/>.
	/// </summary>
	public async Task<bool> EnsureRegisteredAsync(CancellationToken ct)
	{
		string? tempPath = null;
		try
		{
			// Both delegates are read on every call, so a moved exe is picked up by the next
			// registration.
			string xml = HeadlessDaemonTaskXml.Build(_currentUserName(), _exePath());
			// tempPath stays null if building or writing throws, and the finally then has nothing
			// to delete.
			tempPath = _writeTempXml(xml);
			TaskOpResult result = await _host.CreateOrUpdateAsync(TaskName, tempPath, ct).ConfigureAwait(false);
			if (!result.Ok)
			{
				DiagnosticLogger.Log("HEADLESS_TASK", $"EnsureRegisteredAsync: schtasks /create failed (exit {result.ExitCode}): {result.Output}");
			}

			return result.Ok;
		}
		catch (Exception ex)
		{
			DiagnosticLogger.Log("HEADLESS_TASK", "EnsureRegisteredAsync failed: " + ex.Message);
			return false;
		}
		finally
		{
			if (tempPath is not null)
			{
				try
				{
					// This is guarded because an injected delete may throw, even though the
					// default never does.
					_deleteTempFile(tempPath);
				}
				catch
				{
					// Cleanup must never surface a failure.
				}
			}
		}
	}

	/// <summary>
	/// Idempotent: a task that is already absent counts as success (nothing to tear down), and
	/// any other failure soft-fails to <see langword="false"/> — never throws.
	/// </summary>
	public async Task<bool> UnregisterAsync(CancellationToken ct)
	{
		try
		{
			// ExistsAsync also returns false when schtasks cannot run, and that case is reported
			// as success too.
			if (!await _host.ExistsAsync(TaskName, ct).ConfigureAwait(false))
			{
				return true;
			}

			// /delete runs only after the query has found the task.
			TaskOpResult result = await _host.DeleteAsync(TaskName, ct).ConfigureAwait(false);
			if (!result.Ok)
			{
				DiagnosticLogger.Log("HEADLESS_TASK", $"UnregisterAsync: schtasks /delete failed (exit {result.ExitCode}): {result.Output}");
			}

			return result.Ok;
		}
		catch (Exception ex)
		{
			DiagnosticLogger.Log("HEADLESS_TASK", "UnregisterAsync failed: " + ex.Message);
			return false;
		}
	}

	/// <summary>
	/// Pure read-only probe — never writes a temp XML file, never registers or spawns anything
	/// beyond the query. Soft-fails to <see langword="false"/>.
	/// </summary>
	public async Task<bool> IsRegisteredAsync(CancellationToken ct)
	{
		try
		{
			return await _host.ExistsAsync(TaskName, ct).ConfigureAwait(false);
		}
		catch (Exception ex)
		{
			DiagnosticLogger.Log("HEADLESS_TASK", "IsRegisteredAsync failed: " + ex.Message);
			return false;
		}
	}
}
