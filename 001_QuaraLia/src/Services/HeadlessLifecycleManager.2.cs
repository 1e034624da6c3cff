using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Services;

/// <summary>
/// Spawns and tears down the quaralia-headless.exe worker process.
/// 
/// Lifecycle contract:
/// - <see cref="EnsureRunningAsync"/>: probe <c>http://127.0.0.1:{port}/health</c> first; if the host is
///   already reachable, this manager becomes a no-op.
///   Otherwise spawn the headless exe with <c>UseShellExecute=false</c>, <c>CreateNoWindow=true</c>,
///   <c>WindowStyle=Hidden</c>, without redirecting its output streams.
/// - Poll health up to a 10-second budget at 250 ms intervals, honouring the caller's cancellation token.
///   If the host does not become healthy in time, it is killed and a Failed outcome is returned.
/// - <see cref="Dispose()"/>: only kill the process if <see cref="SpawnedByUs"/> is true. If we attached
///   to an already-running host, leave it alone.
/// </summary>
public sealed class HeadlessLifecycleManager : IDisposable
{
    /// <summary>
    /// Serializes EnsureRunningAsync, KillSpawnedHostAsync, ForceStopAllHostsAsync and Dispose, so
    /// _process and _spawnedByUs only change under this gate.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly Action _ensurePairingToken;
    private readonly Func<int, CancellationToken, Task<bool>> _healthProbe;
    private readonly Func<string, IHeadlessProcess> _spawn;
    private readonly Func<string, string, CancellationToken, Task<(bool Success, string Output)>> _enrollSpawn;
    private readonly Func<IEnumerable<IHeadlessProcess>> _enumerateRunningHosts;
    private readonly Func<string, bool> _fileExists;
    /// <summary>
    /// Cancelled by Dispose so an in-flight health poll or delay inside EnsureRunningAsync stops at
    /// once rather than holding the gate for the full budget.
    /// </summary>
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly string _baseDir;
    private readonly int _port;
    private readonly TimeSpan _pollBudget;
    private readonly TimeSpan _pollInterval;

    private IHeadlessProcess? _process;
    private bool _spawnedByUs;
    /// <summary>
    /// 0 = live, 1 = disposed; an int so Interlocked.Exchange can make Dispose run its body once.
    /// </summary>
    private int _disposed;

    /// <summary>
    /// True iff this manager spawned the host process and therefore owns its lifetime. Internal so tests
    /// inside the same assembly can introspect; external consumers should rely on
    /// <see cref="EnsureRunningAsync"/> returning <see cref="EnsureOutcome.AlreadyRunning"/> instead.
    /// </summary>
    internal bool SpawnedByUs => _spawnedByUs;

    /// <summary>
    /// Loopback port the lifecycle probes for host reachability. Set at construction; never mutated.
    /// Exposed so consumers can anchor sibling services (e.g. the watchdog) to the same port.
    /// </summary>
    public int Port => _port;

    /// <summary>PID of the spawned host when this manager owns it; null otherwise.</summary>
    public int? ProcessId
    {
        get
        {
            // Reads _process once into a local so both checks and the Id read see the same
            // instance even if another call clears the field.
            var process = _process;
            if (!_spawnedByUs) return null;
            if (process is null) return null;
            return process.ProcessId;
        }
    }

    /// <summary>Production constructor: real Process.Start, real loopback HTTP probe.</summary>
    public HeadlessLifecycleManager()
        : this(DefaultEnsurePairingToken, DefaultHealthProbeAsync, DefaultSpawn,
               File.Exists, AppContext.BaseDirectory,
               port: ReadPort(MeshDir), pollBudget: TimeSpan.FromSeconds(10), pollInterval: TimeSpan.FromMilliseconds(250),
               enrollSpawn: null, enumerateRunningHosts: DefaultEnumerateRunningHosts)
    {
    }

    /// <summary>
    /// Internal constructor for dependency-injection-style unit tests. Tests can substitute the
    /// pairing-token writer, health probe, spawn function, file existence check, base directory,
    /// and polling parameters without spinning up real processes or sockets.
    /// </summary>
    internal HeadlessLifecycleManager(
        Action ensurePairingToken,
        Func<int, CancellationToken, Task<bool>> healthProbe,
        Func<string, IHeadlessProcess> spawn,
        Func<string, bool> fileExists,
        string baseDir,
        int port,
        TimeSpan pollBudget,
        TimeSpan pollInterval,
        Func<string, string, CancellationToken, Task<(bool Success, string Output)>>? enrollSpawn = null,
        Func<IEnumerable<IHeadlessProcess>>? enumerateRunningHosts = null)
    {
        _ensurePairingToken = ensurePairingToken;
        _healthProbe = healthProbe;
        _spawn = spawn;
        _enrollSpawn = enrollSpawn ?? DefaultEnrollSpawnAsync;
        // With no enumerator, ForceStopAllHostsAsync finds nothing and returns 0 yet still clears
        // ownership.
        _enumerateRunningHosts = enumerateRunningHosts ?? (() => Array.Empty<IHeadlessProcess>());
        _fileExists = fileExists;
        _baseDir = baseDir;
        _port = port;
        _pollBudget = pollBudget;
        _pollInterval = pollInterval;
    }

    public static string MeshDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "QuaraLia", "mesh");

    /// <summary>
    /// Any missing file, malformed JSON, non-object root, missing or non-integer port, or value
    /// outside 1..65535 falls back to 47815; for example "port": 70000 or "port": "8080" both yield
    /// 47815.
    /// </summary>
    private static int ReadPort(string meshDir)
    {
        var path = Path.Combine(meshDir, "host.json");
        try
        {
            if (File.Exists(path))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    if (doc.RootElement.TryGetProperty("port", out var portEl)
                        && portEl.ValueKind == JsonValueKind.Number
                        && portEl.TryGetInt32(out var p)
                        && p > 0 && p < 65536)
                    {
                        return p;
                    }
                }
            }
        }
        catch { }
        return 47815;
    }

    private static void DefaultEnsurePairingToken()
    {
        var dpapi = new DpapiSecretProtector();
        var store = new PairingTokenStore(MeshDir, dpapi);
        // Only the side effect matters: the pairing token must exist on disk before the host is
        // spawned or probed.
        _ = store.GetOrCreate();
    }

    private static async Task<bool> DefaultHealthProbeAsync(int port, CancellationToken ct)
    {
        try
        {
            // The 2 s client timeout caps each probe, so one poll costs at most about 2 s plus the
            // interval on top of the 250 ms spacing.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using var response = await http.GetAsync($"http://127.0.0.1:{port}/health", ct).ConfigureAwait(false);
            // Only 200 counts as healthy; any other status, refused connection or timeout reads as
            // "not running".
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch
        {
            return false;
        }
    }

    private static IHeadlessProcess DefaultSpawn(string exePath)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory,
        };
        // Fail loudly on spawn failure instead of returning a wrapper around a null process.
        return new RealHeadlessProcess(
            Process.Start(startInfo) ?? throw new InvalidOperationException("Process.Start returned null for " + exePath));
    }

    // Invokes the host with `enroll <code>`. Success is "started and exited 0". A 30s timeout guards a
    // hung child; on timeout/exception we kill the child best-effort and report failure with the
    // exception message, never throwing.
    private static async Task<(bool Success, string Output)> DefaultEnrollSpawnAsync(string exePath, string code, CancellationToken ct)
    {
        Process? proc = null;
        try
        {
            var startInfo = new ProcessStartInfo
            {
                FileName = exePath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory,
            };
            startInfo.ArgumentList.Add("enroll");
            startInfo.ArgumentList.Add(code);

            proc = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Process.Start returned null for " + exePath);

            // Both streams are read concurrently from the start; waiting for exit first could
            // deadlock once the child fills a pipe buffer.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = proc.StandardError.ReadToEndAsync(ct);

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));

            // The linked token trips either on caller cancel or after 30 s; either way an
            // OperationCanceledException lands in the catch and the child tree is killed.
            await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);

            var stdout = await stdoutTask.ConfigureAwait(false);
            var stderr = await stderrTask.ConfigureAwait(false);
            // Stdout and stderr are joined without a separator, so the output is one trimmed blob
            // and the order between the streams is lost.
            var combined = (stdout + stderr).Trim();
            return (proc.ExitCode == 0, combined);
        }
        catch (Exception ex)
        {
            try
            {
                if (proc is not null && !proc.HasExited) proc.Kill(entireProcessTree: true);
            }
            catch { }
            // Failure text is the exception message, not the child's output; partial output read
            // before the timeout is dropped.
            return (false, ex.Message);
        }
        finally
        {
            proc?.Dispose();
        }
    }

    /// <summary>
    /// Runs the headless host's `enroll &lt;code&gt;` subcommand to redeem a device-enroll code.
    /// Never throws — exceptions are captured into (false, message).
    /// </summary>
    public Task<(bool Success, string Output)> RunEnrollCodeAsync(string code, CancellationToken ct)
        => RunEnrollCodeAsyncCore(code, ct);

    private async Task<(bool Success, string Output)> RunEnrollCodeAsyncCore(string code, CancellationToken ct)
    {
        var exePath = ResolveExePath();
        if (exePath is null)
        {
            return (false, "headless executable not found");
        }

        try
        {
            // The catch guards injected enroll delegates that throw; the default one already
            // catches everything.
            return await _enrollSpawn(exePath, code, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }
    }

    /// <summary>
    /// Returns the first existing candidate path for the headless exe, or null when none resolve.
    /// Exposed for diagnostics and to keep the deployment-vs-dev discovery logic in one place.
    /// </summary>
    internal string? ResolveExePath()
    {
        // The first match wins in a fixed order: deployed sibling folder, then Debug, then Release
        // dev output, each flat before win-x64.
        foreach (var candidate in BuildCandidatePaths())
        {
            if (_fileExists(candidate)) return candidate;
        }
        return null;
    }

    private IEnumerable<string> BuildCandidatePaths()
    {
        // 1) Deployment: the headless exe sits in a sibling subfolder.
        yield return Path.Combine(_baseDir, "headless", "quaralia-headless.exe");

        // 2) Development fallback: walk up looking for the headless sibling project's bin output.
        foreach (var configuration in new[] { "Debug", "Release" })
        {
            // Four ".." segments climb from the app's bin/<config>/<tfm>/<rid> folder back to a
            // folder holding the sibling QuaraLia.Headless project.
            var headlessBin = Path.Combine(_baseDir, "..", "..", "..", "..", "QuaraLia.Headless", "bin", configuration, "net9.0");
            yield return Path.Combine(headlessBin, "quaralia-headless.exe");
            yield return Path.Combine(headlessBin, "win-x64", "quaralia-headless.exe");
        }
    }

    /// <summary>
    /// Returns AlreadyRunning when some host already answers /health, Spawned when our new process
    /// becomes healthy, and Failed otherwise; it never throws.
    /// </summary>
    public async Task<EnsureOutcome> EnsureRunningAsync(CancellationToken ct)
    {
        var acquired = false;
        try
        {
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            // Set only after the wait succeeds so finally never releases a gate that a cancelled
            // wait did not take.
            acquired = true;

            // Checked after taking the gate because Dispose sets the flag before it waits for the
            // gate; a call queued behind Dispose must not spawn a new host.
            if (Volatile.Read(in _disposed) != 0)
            {
                return EnsureOutcome.Failed;
            }

            ct.ThrowIfCancellationRequested();

            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposeCts.Token);
            var composite = linked.Token;

            // Runs before the probe so that a host we attach to or spawn can read the same token.
            _ensurePairingToken();

            if (await _healthProbe(_port, composite).ConfigureAwait(false))
            {
                return EnsureOutcome.AlreadyRunning;
            }

            var exePath = ResolveExePath();
            if (exePath is null)
            {
                DiagnosticLogger.Log("HEADLESS", $"EnsureRunningAsync: quaralia-headless.exe not found in sibling or dev-bin candidates.");
                return EnsureOutcome.Failed;
            }

            var process = _spawn(exePath);
            // Ownership is recorded before polling so the catch and Dispose can kill this process
            // if polling is cancelled or throws.
            _process = process;
            _spawnedByUs = true;

            var stopwatch = Stopwatch.StartNew();
            while (true)
            {
                if (await _healthProbe(_port, composite).ConfigureAwait(false))
                {
                    // A healthy reply plus our own exited process means another instance owns the
                    // port; for example a second copy of the host that lost the bind race exits
                    // and the first one keeps answering.
                    if (process.HasExited)
                    {
                        // Our process exited while the health probe still answered: another host serves
                        // the port, so treat it as already running.
                        _process = null;
                        _spawnedByUs = false;
                        return EnsureOutcome.AlreadyRunning;
                    }
                    return EnsureOutcome.Spawned;
                }

                // The budget is checked after the probe, so one last probe always runs once time
                // is up; with 10 s and 250 ms that is about 40 probes when each fails fast.
                if (stopwatch.Elapsed >= _pollBudget) break;

                await Task.Delay(_pollInterval, composite).ConfigureAwait(false);
            }

            DiagnosticLogger.Log("HEADLESS", $"EnsureRunningAsync: spawned host did not become healthy within {_pollBudget.TotalSeconds:0.#}s.");
            TryKill(process);
            _process = null;
            _spawnedByUs = false;
            return EnsureOutcome.Failed;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS", "EnsureRunningAsync failed: " + ex.Message);
            // The catch also covers cancellation from the caller or from Dispose; a host spawned
            // in this call is killed so it is not left as an orphan without an owner.
            if (_spawnedByUs && _process is not null)
            {
                TryKill(_process);
                _process = null;
                _spawnedByUs = false;
            }
            return EnsureOutcome.Failed;
        }
        finally
        {
            if (acquired) _gate.Release();
        }
    }

    /// <summary>
    /// Kill and wait are each best-effort; the wait of up to 5 s lets the port free up before a
    /// respawn, and timing out is ignored.
    /// </summary>
    private static void TryKill(IHeadlessProcess proc)
    {
        try { proc.Kill(entireProcessTree: true); }
        catch { }
        try { proc.WaitForExit(milliseconds: 5000); }
        catch { }
    }

    /// <summary>
    /// Hard-kill the host WE spawned (only if we own it) without touching the shared disposal flag.
    /// Returns true if a process was actually killed. Never throws.
    /// </summary>
    public async Task<bool> KillSpawnedHostAsync()
    {
        var acquired = false;
        try
        {
            // No cancellation token is passed, so this can wait behind a running
            // EnsureRunningAsync for its full poll budget.
            await _gate.WaitAsync().ConfigureAwait(false);
            acquired = true;

            if (Volatile.Read(in _disposed) != 0) return false;

            var process = _process;
            var didKill = _spawnedByUs && process is not null;
            if (didKill)
            {
                TryKill(process!);
                _process = null;
                _spawnedByUs = false;
            }
            return didKill;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS", "KillSpawnedHostAsync failed: " + ex.Message);
            return false;
        }
        finally
        {
            if (acquired) _gate.Release();
        }
    }

    /// <summary>
    /// Hard-kill every running host instance, independent of whether WE spawned it. Clears our
    /// ownership afterwards too. Returns the number of host processes killed. Never throws.
    /// </summary>
    public async Task<int> ForceStopAllHostsAsync()
    {
        var acquired = false;
        try
        {
            await _gate.WaitAsync().ConfigureAwait(false);
            acquired = true;

            if (Volatile.Read(in _disposed) != 0) return 0;

            // Kills every host found by process name, including hosts other app instances spawned
            // or attached to, then drops ownership even if some kills failed.
            var killed = ForceStopRunningHost(_enumerateRunningHosts);
            _process = null;
            _spawnedByUs = false;
            return killed;
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS", "ForceStopAllHostsAsync failed: " + ex.Message);
            return 0;
        }
        finally
        {
            if (acquired) _gate.Release();
        }
    }

    public void Dispose() => Dispose(keepAlive: false);

    /// <summary>
    /// Dispose the manager, optionally leaving a spawned host running. With keepAlive=true the host is
    /// not killed, so the next launch finds it already running (AlreadyRunning) and attaches instead of
    /// spawning a duplicate.
    /// </summary>
    public void Dispose(bool keepAlive)
    {
        // The first caller wins; later Dispose calls, including ones from other threads, return at
        // once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        try
        {
            // Cancelling first unblocks an EnsureRunningAsync holding the gate, so the blocking
            // Wait below does not last through a whole poll budget.
            _disposeCts.Cancel();
        }
        catch { }

        // A synchronous wait; if a caller's thread holds the gate, this blocks until that call
        // finishes.
        _gate.Wait();
        try
        {
            var process = _process;
            if (_spawnedByUs && process is not null && !keepAlive)
            {
                TryKill(process);
            }
            // _spawnedByUs is left as is; after disposal the other entry points return early, so
            // the stale flag is not acted on.
            _process = null;
        }
        finally
        {
            _gate.Release();
            // Disposed only after the gate is released, so no gate holder still links to this
            // token source.
            _disposeCts.Dispose();
        }
    }

    /// <summary>
    /// Resolves the port the headless host serves (host.json port override, else the default).
    /// </summary>
    public static int ResolveHostPort()
    {
        return ReadPort(MeshDir);
    }

    /// <summary>
    /// Hard-kill any already-running headless host instances, independent of whether this process
    /// spawned them. Safe to call when none are running (no-op).
    ///
    /// Returns the number of process instances that were killed. Never throws — a process that cannot
    /// be terminated (already exited, access denied) is skipped and the sweep continues.
    /// </summary>
    internal static int ForceStopRunningHost(Func<IEnumerable<IHeadlessProcess>> enumerate)
    {
        var killed = 0;
        try
        {
            foreach (var p in enumerate())
            {
                try
                {
                    // Counted only when Kill does not throw; a process that exits before its 5 s
                    // wait ends still counts.
                    p.Kill(entireProcessTree: true);
                    try { p.WaitForExit(milliseconds: 5000); } catch { /* tolerated */ }
                    killed++;
                }
                catch
                {
                    // Process exited between enumeration and kill, or access denied — both treated as no-op
                    // for that specific instance. Continue with the next.
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("HEADLESS", "ForceStopRunningHost failed: " + ex.Message);
        }
        return killed;
    }

    /// <summary>Production convenience overload — enumerates real running quaralia-headless instances.</summary>
    public static int ForceStopRunningHost() => ForceStopRunningHost(DefaultEnumerateRunningHosts);

    private static IEnumerable<IHeadlessProcess> DefaultEnumerateRunningHosts()
        => Process.GetProcessesByName("quaralia-headless").Select(p => (IHeadlessProcess)new RealHeadlessProcess(p));
}

/// <summary>
/// Abstraction over the spawned headless host so it can be substituted in tests.
/// The real implementation wraps System.Diagnostics.Process.
/// </summary>
internal interface IHeadlessProcess
{
    bool HasExited { get; }
    int? ProcessId { get; }
    void Kill(bool entireProcessTree);
    bool WaitForExit(int milliseconds);
}

internal sealed class RealHeadlessProcess : IHeadlessProcess
{
    private readonly Process _process;

    public RealHeadlessProcess(Process process)
    {
        _process = process;
    }

    public bool HasExited => _process.HasExited;

    public int? ProcessId
    {
        get
        {
            // Id throws for a process that was never started or has been disposed, which shows up
            // here as null.
            try { return _process.Id; }
            catch { return null; }
        }
    }

    public void Kill(bool entireProcessTree) => _process.Kill(entireProcessTree);

    public bool WaitForExit(int ms) => _process.WaitForExit(ms);
}
