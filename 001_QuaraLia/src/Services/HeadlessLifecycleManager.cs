using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Services
{
    /// <summary>
    /// Owns spawning, health-checking and killing of the QuaraLia Headless host
    /// from the Client. The manager never starts the host on its own and never
    /// polls on its own: the caller decides when to call
    /// <see cref="EnsureRunningAsync"/>. The only automatic retry is the bounded
    /// warmup poll inside <see cref="EnsureRunningAsync"/> (default 90 s, clamped
    /// 10–300 s, probed every 250 ms). Kills are scoped to a host this manager
    /// spawned itself, except for the explicit force-stop helpers.
    /// </summary>
    public sealed class HeadlessLifecycleManager : IDisposable
    {
        // --- Seams ---

        private readonly Action _ensurePairingToken;
        private readonly Func<int, CancellationToken, Task<bool>> _healthProbe;
        private readonly Func<string, IHeadlessProcess> _spawn;
        // enrollSpawn seam: runs `quaralia-headless.exe enroll <code>`, awaits
        // it, captures stdout+stderr, returns (succeeded, output).
        private readonly Func<string, string, CancellationToken, Task<(bool Succeeded, string Output)>> _enrollSpawn;
        // enumerateRunningHosts seam: returns every live quaralia-headless.exe
        // instance — used by ForceStopAllHostsAsync. The internal constructor
        // defaults to an empty enumeration.
        private readonly Func<IEnumerable<IHeadlessProcess>> _enumerateRunningHosts;
        private readonly Func<string, bool> _fileExists;
        private readonly string _baseDir;
        private readonly int _port;
        private readonly TimeSpan _pollBudget;
        private readonly TimeSpan _pollInterval;

        private IHeadlessProcess? _process;   // the process we spawned; only meaningful while _spawnedByUs
        private bool _spawnedByUs;            // NEVER claim a pre-existing host we did not spawn — kills stay scoped to our own spawned process
        private readonly SemaphoreSlim _gate = new(1, 1); // serializes EnsureRunningAsync, the kill paths and Dispose
        private readonly CancellationTokenSource _disposeCts = new(); // cancels in-flight probe/spawn on Dispose
        private int _disposed;

        // Warmup-budget default + clamp range (seconds).
        internal const int DefaultWarmupBudgetSeconds = 90;
        internal const int MinWarmupBudgetSeconds = 10;
        internal const int MaxWarmupBudgetSeconds = 300;

        internal bool SpawnedByUs => _spawnedByUs;

        public int Port => _port;

        /// <summary>Process id of the host this manager spawned, or null.</summary>
        public int? ProcessId
        {
            get
            {
                // A snapshot, so the null check and the read use the same reference even if
                // another call clears _process in between.
                IHeadlessProcess? proc = _process;
                if (!_spawnedByUs || proc is null)
                {
                    return null;
                }

                return proc.ProcessId;
            }
        }

        /// <summary>
        /// Pure clamp for the warmup poll budget.
        /// </summary>
        internal static TimeSpan ClampWarmupBudget(int seconds)
            => TimeSpan.FromSeconds(Math.Clamp(seconds, MinWarmupBudgetSeconds, MaxWarmupBudgetSeconds));

        /// <summary>
        /// Public constructor — reads port from host.json and uses the default
        /// warmup poll budget of 90 s.
        /// </summary>
        public HeadlessLifecycleManager() : this(DefaultWarmupBudgetSeconds) { }

        /// <summary>
        /// Public constructor with a caller-supplied warmup budget (seconds,
        /// clamped <see cref="MinWarmupBudgetSeconds"/>–<see cref="MaxWarmupBudgetSeconds"/>).
        /// </summary>
        public HeadlessLifecycleManager(int warmupBudgetSeconds) : this(
            ensurePairingToken: DefaultEnsurePairingToken,
            healthProbe: DefaultHealthProbeAsync,
            spawn: DefaultSpawn,
            fileExists: File.Exists,
            baseDir: AppContext.BaseDirectory,
            port: ReadPort(MeshDir),
            // A cold first run (a fresh WebView2 user data folder) can take a
            // long time before /health answers, so the budget is generous;
            // pollInterval stays 250 ms so a warm host still costs nearly nothing.
            pollBudget: ClampWarmupBudget(warmupBudgetSeconds),
            pollInterval: TimeSpan.FromMilliseconds(250),
            enrollSpawn: null,
            enumerateRunningHosts: DefaultEnumerateRunningHosts)
        {
        }

        /// <summary>Internal constructor — every seam.</summary>
        internal HeadlessLifecycleManager(
            Action ensurePairingToken,
            Func<int, CancellationToken, Task<bool>> healthProbe,
            Func<string, IHeadlessProcess> spawn,
            Func<string, bool> fileExists,
            string baseDir,
            int port,
            TimeSpan pollBudget,
            TimeSpan pollInterval,
            Func<string, string, CancellationToken, Task<(bool Succeeded, string Output)>>? enrollSpawn = null,
            Func<IEnumerable<IHeadlessProcess>>? enumerateRunningHosts = null)
        {
            _ensurePairingToken = ensurePairingToken;
            _healthProbe = healthProbe;
            _spawn = spawn;
            // A null enrollSpawn falls back to launching the real executable.
            _enrollSpawn = enrollSpawn ?? DefaultEnrollSpawnAsync;
            // With no enumerator given, ForceStopAllHostsAsync kills nothing; only the public
            // constructors pass the real process lookup.
            _enumerateRunningHosts = enumerateRunningHosts ?? (static () => Array.Empty<IHeadlessProcess>());
            _fileExists = fileExists;
            _baseDir = baseDir;
            _port = port;
            _pollBudget = pollBudget;
            _pollInterval = pollInterval;
        }

        /// <summary>
        /// ApplicationData\QuaraLia\mesh.
        /// </summary>
        public static string MeshDir
            => Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "QuaraLia", "mesh");

        /// <summary>
        /// Called once per public constructor, so the port is fixed for the life of the manager.
        /// Later edits to host.json are not seen.
        /// </summary>
        private static int ReadPort(string meshDir)
        {
            string hostJsonPath = Path.Combine(meshDir, "host.json");
            try
            {
                if (File.Exists(hostJsonPath))
                {
                    using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(hostJsonPath));
                    // Only a JSON number that fits Int32 and lies in 1–65535 is accepted. A quoted
                    // "47815", 0 or 70000 all fall through to the default.
                    if (doc.RootElement.ValueKind == JsonValueKind.Object
                        && doc.RootElement.TryGetProperty("port", out JsonElement portEl)
                        && portEl.ValueKind == JsonValueKind.Number
                        && portEl.TryGetInt32(out int port)
                        && port > 0
                        && port < 65536)
                    {
                        return port;
                    }
                }
            }
            catch
            {
                // best-effort: fall through to the default port
            }

            // Default port, used when host.json is absent, unreadable, malformed or out of range.
            return 47815;
        }

        private static void DefaultEnsurePairingToken()
        {
            // The protector is disposed only if it implements IDisposable, even when GetOrCreate
            // throws.
            ILocalSecretProtector protector = LocalSecretProtector.CreateDefault();
            try
            {
                new PairingTokenStore(MeshDir, protector).GetOrCreate();
            }
            finally
            {
                (protector as IDisposable)?.Dispose();
            }
        }

        private static async Task<bool> DefaultHealthProbeAsync(int port, CancellationToken ct)
        {
            try
            {
                using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The 2 s cap keeps one dead probe from eating the poll budget. A timeout, a
                // refused connection or any other exception reads as "not healthy", so this never
                // throws.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(2));

                using HttpResponseMessage response = await _loopbackHttp.GetAsync(
                    $"http://127.0.0.1:{port}/health", timeoutCts.Token).ConfigureAwait(false);

                // Only 200 counts as healthy. Any other status, even another 2xx, is treated like
                // no answer.
                return response.StatusCode == HttpStatusCode.OK;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Shared process-wide loopback client. Reused and never disposed.
        /// </summary>
        private static readonly HttpClient _loopbackHttp = new();

        /// <summary>
        /// GETs http://127.0.0.1:port/health and returns its "version" field, or
        /// null if the host is not reachable / has not answered yet / the response
        /// is malformed (any exception → null). A 2 s timeout is linked to
        /// <paramref name="ct"/>.
        /// </summary>
        public static async Task<string?> ReadHostVersionAsync(int port, CancellationToken ct)
        {
            try
            {
                using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(2));
                CancellationToken lct = timeoutCts.Token;

                using HttpResponseMessage response = await _loopbackHttp.GetAsync(
                    $"http://127.0.0.1:{port}/health", lct).ConfigureAwait(false);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    return null;
                }

                // The body read and the parse share the 2 s token, so a host that stalls
                // mid-response cannot hang the caller.
                await using Stream stream = await response.Content.ReadAsStreamAsync(lct).ConfigureAwait(false);
                using JsonDocument doc = await JsonDocument.ParseAsync(stream, cancellationToken: lct).ConfigureAwait(false);
                if (doc.RootElement.ValueKind == JsonValueKind.Object
                    && doc.RootElement.TryGetProperty("version", out JsonElement versionEl)
                    && versionEl.ValueKind == JsonValueKind.String)
                {
                    string? version = versionEl.GetString();
                    // An empty "version" string is reported the same as a missing one.
                    return string.IsNullOrEmpty(version) ? null : version;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private static IHeadlessProcess DefaultSpawn(string exePath)
        {
            ProcessStartInfo psi = new(exePath)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory
            };
            // A null from Process.Start becomes an exception. Inside EnsureRunningAsync it is
            // caught and ends as Failed with nothing owned.
            return new RealHeadlessProcess(Process.Start(psi)
                ?? throw new InvalidOperationException("Process.Start returned null for " + exePath));
        }

        /// <summary>
        /// Real default for <see cref="_enrollSpawn"/>: runs
        /// <c>quaralia-headless.exe enroll &lt;code&gt;</c>, redirecting stdout and
        /// stderr, waiting up to 30 s. Returns (succeeded = exit code 0,
        /// output = combined stdout+stderr trimmed). Timeout or a kill is a
        /// failure, not a hang.
        /// </summary>
        private static async Task<(bool Succeeded, string Output)> DefaultEnrollSpawnAsync(
            string exePath, string code, CancellationToken ct)
        {
            Process? proc = null;
            try
            {
                ProcessStartInfo psi = new(exePath)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = Path.GetDirectoryName(exePath) ?? AppContext.BaseDirectory
                };
                // ArgumentList escapes each entry separately, so a code containing spaces or
                // quotes still reaches the child as one argument.
                psi.ArgumentList.Add("enroll");
                psi.ArgumentList.Add(code);

                proc = Process.Start(psi)
                    ?? throw new InvalidOperationException("Process.Start returned null for " + exePath);

                // Read both streams CONCURRENTLY with the wait — reading them
                // only after exit can deadlock if the child fills a pipe buffer.
                Task<string> stdoutTask = proc.StandardOutput.ReadToEndAsync(ct);
                Task<string> stderrTask = proc.StandardError.ReadToEndAsync(ct);

                using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(30));
                // On the 30 s timeout this throws OperationCanceledException and the catch block
                // kills the whole tree. The cap covers only the wait, not the stream reads.
                await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);

                string stdout = await stdoutTask.ConfigureAwait(false);
                string stderr = await stderrTask.ConfigureAwait(false);
                // Stdout comes first, then stderr, with no separator; for example "ok\n" plus ""
                // gives "ok".
                string combined = (stdout + stderr).Trim();
                // ExitCode is read here, before the finally block disposes the process.
                return (proc.ExitCode == 0, combined);
            }
            catch (Exception ex)
            {
                // 30 s timeout (WaitForExitAsync throws OperationCanceledException)
                // or a kill/launch failure — never a hang.
                try
                {
                    // HasExited can itself throw; the inner catch keeps that from replacing the
                    // failure result.
                    if (proc is not null && !proc.HasExited)
                    {
                        proc.Kill(entireProcessTree: true);
                    }
                }
                catch
                {
                    // best-effort
                }
                // On timeout the output is the cancellation exception's message, not the child's
                // output.
                return (false, ex.Message);
            }
            finally
            {
                proc?.Dispose();
            }
        }

        /// <summary>
        /// Runs <c>quaralia-headless.exe enroll &lt;code&gt;</c>, awaits it (30 s
        /// timeout), captures stdout+stderr, returns (succeeded, output). Missing
        /// exe: (false, "headless executable not found"). Never throws.
        /// </summary>
        public async Task<(bool Succeeded, string Output)> RunEnrollCodeAsync(string code, CancellationToken ct)
        {
            string? exePath = ResolveExePath();
            if (exePath is null)
            {
                return (false, "headless executable not found");
            }

            try
            {
                return await _enrollSpawn(exePath, code, ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // An injected seam must never be able to throw from this surface.
                return (false, ex.Message);
            }
        }

        internal string? ResolveExePath()
        {
            // The first existing candidate wins. The sibling headless folder is tried first, then
            // Debug before Release, and within each configuration the plain net9.0 output before
            // win-x64.
            foreach (string candidate in BuildCandidatePaths())
            {
                if (_fileExists(candidate))
                {
                    return candidate;
                }
            }

            return null;
        }

        /// <summary>
        /// The stable release host location: the <c>headless\</c> folder beside
        /// the running client — <c>&lt;AppContext.BaseDirectory&gt;headless\quaralia-headless.exe</c>.
        /// </summary>
        public static string StableSiblingExePath
            => Path.Combine(AppContext.BaseDirectory, "headless", "quaralia-headless.exe");

        private IEnumerable<string> BuildCandidatePaths()
        {
            yield return Path.Combine(_baseDir, "headless", "quaralia-headless.exe");
            foreach (string configuration in new[] { "Debug", "Release" })
            {
                // Goes four levels up from the base directory and keeps the ".." segments
                // unresolved in the string. From <root>\IBraveLor\bin\Debug\net9.0-windows\ it
                // lands on <root>\IBraveLor.Headless\bin\Debug\net9.0\.
                yield return Path.Combine(
                    _baseDir, "..", "..", "..", "..",
                    "QuaraLia.Headless", "bin", configuration, "net9.0",
                    "quaralia-headless.exe");
                yield return Path.Combine(
                    _baseDir, "..", "..", "..", "..",
                    "QuaraLia.Headless", "bin", configuration, "net9.0",
                    "win-x64", "quaralia-headless.exe");
            }
        }

        // --- EnsureRunningAsync ---

        /// <summary>
        /// Makes sure the host is reachable. A healthy host → returns immediately
        /// without ever calling <c>Spawn</c> (Spawned if it is the live host we
        /// spawned earlier, otherwise AlreadyRunning). Otherwise spawns (at most
        /// once) and polls <c>HealthProbe</c> every <c>PollInterval</c> for up to
        /// <c>PollBudget</c>.
        ///
        /// <c>_spawnedByUs</c> only ever becomes true inside this method, right
        /// after <c>_spawn</c> returns a process — it is never set by a probe
        /// that found an already-running host we did not start, so
        /// <see cref="KillSpawnedHostAsync"/> can never kill a host we do not own.
        /// </summary>
        public async Task<EnsureOutcome> EnsureRunningAsync(CancellationToken ct)
        {
            // The gate is acquired INSIDE the try so a cancellation thrown by WaitAsync
            // itself is still caught by the handler below.
            bool gateAcquired = false;
            try
            {
                await _gate.WaitAsync(ct).ConfigureAwait(false);
                gateAcquired = true;

                // Dispose() may have run while this call was queued on the gate — never
                // touch manager state after disposal.
                if (Volatile.Read(ref _disposed) != 0)
                {
                    // Returning here means no new linked token source is made from _disposeCts
                    // after Dispose has disposed it.
                    return EnsureOutcome.Failed;
                }

                // ct may have been cancelled while this call waited on the gate. Throwing lands in
                // the catch block, which returns Failed.
                ct.ThrowIfCancellationRequested();

                using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _disposeCts.Token);
                CancellationToken lct = linked.Token;

                // Create the pairing token before probing/spawning, so a host we
                // go on to spawn finds the token file already in place.
                _ensurePairingToken();

                if (await _healthProbe(_port, lct).ConfigureAwait(false))
                {
                    // If WE spawned this host on a previous call and it is STILL alive,
                    // the port being live is just that same host — keep its handle.
                    // Give up the reference only when our own process is gone.
                    if (_spawnedByUs && _process is { HasExited: false })
                    {
                        return EnsureOutcome.Spawned;
                    }

                    // Our process has exited but something else answers on the port. Drop the
                    // handle so no kill path ever targets the host we did not start.
                    if (_spawnedByUs)
                    {
                        _process = null;
                        _spawnedByUs = false;
                    }

                    return EnsureOutcome.AlreadyRunning;
                }

                IHeadlessProcess proc;
                // Our own host is still alive but not answering, for example after an earlier
                // SpawnedNotReady. Keep waiting on it rather than launching a second instance;
                // this is what limits spawning to once.
                if (_spawnedByUs && _process is not null && !_process.HasExited)
                {
                    proc = _process;
                }
                else
                {
                    string? exePath = ResolveExePath();
                    if (exePath is null)
                    {
                        DiagnosticLogger.Log("HEADLESS", "EnsureRunningAsync: quaralia-headless.exe not found in sibling or dev-bin candidates.");
                        return EnsureOutcome.ExeMissing;
                    }

                    // If no candidate exists, nothing is spawned and the call returns ExeMissing
                    // before this line.
                    proc = _spawn(exePath);
                    _process = proc;
                    // Set right after the spawn returns, so any later probe fault or cancellation
                    // reaches the catch block with ownership recorded and the new process is
                    // killed. If _spawn itself throws, ownership stays false and nothing is
                    // killed.
                    _spawnedByUs = true;
                }

                Stopwatch sw = Stopwatch.StartNew();
                // The probe runs before the budget check, so at least one probe follows the spawn
                // even with a zero budget. The loop can overrun the budget by one probe (up to 2 s
                // with the default probe) plus one interval. With 90 s and 250 ms and instant
                // answers, that is about 361 probes.
                while (true)
                {
                    if (await _healthProbe(_port, lct).ConfigureAwait(false))
                    {
                        // A race: the process may have exited a hair after the probe that
                        // just succeeded — then some other host is answering.
                        if (proc.HasExited)
                        {
                            _process = null;
                            _spawnedByUs = false;
                            return EnsureOutcome.AlreadyRunning;
                        }

                        return EnsureOutcome.Spawned;
                    }

                    if (sw.Elapsed >= _pollBudget)
                    {
                        break;
                    }

                    await Task.Delay(_pollInterval, lct).ConfigureAwait(false);
                }

                // The host died within the budget. TryKill only waits out and clears what is left,
                // and ownership is dropped.
                if (proc.HasExited)
                {
                    DiagnosticLogger.Log("HEADLESS", "EnsureRunningAsync: spawned host exited before becoming healthy within " + _pollBudget.TotalSeconds.ToString("0.#") + "s.");
                    TryKill(proc);
                    _process = null;
                    _spawnedByUs = false;
                    return EnsureOutcome.Failed;
                }

                // The process is still alive but did not answer /health within the
                // budget — on a cold first run startup can take longer. Keep the host
                // running (the next EnsureRunningAsync sees it healthy via the probe
                // above) and tell the caller it is still warming, not Failed.
                DiagnosticLogger.Log("HEADLESS", "EnsureRunningAsync: spawned host still initializing after " + _pollBudget.TotalSeconds.ToString("0.#") + "s — leaving it running (SpawnedNotReady).");
                // _process and _spawnedByUs stay set here. A later call reuses this handle, and
                // KillSpawnedHostAsync or Dispose can still stop it.
                return EnsureOutcome.SpawnedNotReady;
            }
            catch (Exception ex)
            {
                // Never let a cancelled token, a spawn that throws, or a probe/poll
                // fault escape into a caller. Any process this manager spawned is
                // killed and forgotten.
                DiagnosticLogger.Log("HEADLESS", "EnsureRunningAsync failed: " + ex.Message);
                // Covers a throwing pairing-token step, a throwing spawn, and a Dispose-triggered
                // cancel mid-poll. Only a process we recorded as ours is killed.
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
                if (gateAcquired)
                {
                    // Release only after a successful WaitAsync. Releasing an unowned gate would
                    // push its count past 1 and throw SemaphoreFullException.
                    _gate.Release();
                }
            }
        }

        private static void TryKill(IHeadlessProcess proc)
        {
            try
            {
                proc.Kill(entireProcessTree: true);
            }
            catch
            {
                // best-effort: a kill failure must never escape this manager
            }

            try
            {
                // The result is ignored. Returning after at most 5 s bounds Dispose and the kill
                // paths even if the process lingers.
                proc.WaitForExit(5000);
            }
            catch
            {
                // best-effort
            }
        }

        /// <summary>
        /// Kills ONLY a host this manager itself spawned; never stops a pre-existing
        /// host. Returns true only when a spawned process was actually killed.
        /// </summary>
        public async Task<bool> KillSpawnedHostAsync()
        {
            bool gateAcquired = false;
            try
            {
                // No token is passed, so this waits behind an in-flight EnsureRunningAsync, which
                // can take up to the warmup budget.
                await _gate.WaitAsync().ConfigureAwait(false);
                gateAcquired = true;

                // After Dispose(), never kill anything again through a disposed manager.
                if (Volatile.Read(ref _disposed) != 0)
                {
                    return false;
                }

                IHeadlessProcess? proc = _process;
                // True whenever a spawned handle was held. TryKill swallows failures, so a failed
                // kill or an already-exited process still counts.
                bool killed = _spawnedByUs && proc is not null;
                if (killed)
                {
                    TryKill(proc!);
                    _process = null;
                    _spawnedByUs = false;
                }

                return killed;
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("HEADLESS", "KillSpawnedHostAsync failed: " + ex.Message);
                return false;
            }
            finally
            {
                if (gateAcquired)
                {
                    _gate.Release();
                }
            }
        }

        /// <summary>
        /// Kills ANY quaralia-headless.exe host still running, whether or not this
        /// manager spawned it, and forgets the spawned process. Returns how many
        /// processes were killed.
        /// </summary>
        public async Task<int> ForceStopAllHostsAsync()
        {
            bool gateAcquired = false;
            try
            {
                await _gate.WaitAsync().ConfigureAwait(false);
                gateAcquired = true;

                if (Volatile.Read(ref _disposed) != 0)
                {
                    return 0;
                }

                int killed = ForceStopRunningHost(_enumerateRunningHosts);
                // Forget our handle even if the enumeration missed it or its kill failed, so a
                // later EnsureRunningAsync never reuses a killed handle.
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
                if (gateAcquired)
                {
                    _gate.Release();
                }
            }
        }

        /// <summary>
        /// Idempotent. Kills a spawned host (best-effort, bounded wait).
        /// </summary>
        public void Dispose()
            => Dispose(keepAlive: false);

        /// <summary>
        /// Idempotent. With <c>keepAlive</c> false, kills a spawned host (best-effort,
        /// bounded wait). With <c>keepAlive</c> true it deliberately leaves any spawned
        /// host running.
        /// </summary>
        public void Dispose(bool keepAlive)
        {
            // Only the first caller gets past this, even when several call Dispose at once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;   // already disposed by an earlier caller — idempotent
            }

            try
            {
                // Cancel before taking the gate. An EnsureRunningAsync holding the gate then
                // leaves its probe or Task.Delay at once and runs its catch block, instead of
                // making the synchronous Wait below block for up to the whole warmup budget.
                _disposeCts.Cancel();   // abort an in-flight probe/spawn wait promptly
            }
            catch
            {
                // best-effort: the exit-time kill below must not be lost.
            }

            // Blocks the calling thread until any current holder of the gate finishes. After this
            // point every kill path sees _disposed and does nothing.
            _gate.Wait();
            try
            {
                IHeadlessProcess? proc = _process;
                if (_spawnedByUs && proc is not null && !keepAlive)
                {
                    TryKill(proc);
                }

                // _spawnedByUs is left as is, but with no handle ProcessId reports null and every
                // other path exits on _disposed.
                _process = null;
            }
            finally
            {
                _gate.Release();
                // Disposed only after the gate is released. A call still queued on the gate checks
                // _disposed before it touches _disposeCts.Token, so it returns without using the
                // disposed source.
                _disposeCts.Dispose();
            }
        }

        /// <summary>
        /// host.json's port, or the default port.
        /// </summary>
        public static int ResolveHostPort() => ReadPort(MeshDir);

        /// <summary>
        /// Kills every process returned by <paramref name="enumerate"/> (whole
        /// process tree, bounded wait). Failures are logged, never thrown.
        /// </summary>
        internal static int ForceStopRunningHost(Func<IEnumerable<IHeadlessProcess>> enumerate)
        {
            int killed = 0;
            try
            {
                // If the enumeration itself throws, the outer catch logs it and the count gathered
                // so far is returned.
                foreach (IHeadlessProcess proc in enumerate())
                {
                    try
                    {
                        proc.Kill(entireProcessTree: true);
                        // A failed or timed-out wait still counts the process as killed, because
                        // Kill already returned.
                        try { proc.WaitForExit(5000); } catch { }
                        killed++;
                    }
                    catch
                    {
                        // best-effort: a kill failure must never escape the backstop
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("HEADLESS", "ForceStopRunningHost failed: " + ex.Message);
            }

            return killed;
        }

        /// <summary>
        /// Static, instance-free helper — kills ANY quaralia-headless.exe still
        /// running. Returns how many processes were killed.
        /// </summary>
        public static int ForceStopRunningHost()
            => ForceStopRunningHost(DefaultEnumerateRunningHosts);

        /// <summary>
        /// GetProcessesByName takes the name without ".exe". Every match is returned, whoever
        /// started it.
        /// </summary>
        private static IEnumerable<IHeadlessProcess> DefaultEnumerateRunningHosts()
            => System.Diagnostics.Process.GetProcessesByName("quaralia-headless")
                .Select(p => (IHeadlessProcess)new RealHeadlessProcess(p));
    }

    /// <summary>
    /// Wraps a real <see cref="Process"/>.
    /// </summary>
    internal sealed class RealHeadlessProcess : IHeadlessProcess
    {
        private readonly Process _process;

        public RealHeadlessProcess(Process process) => _process = process;

        public bool HasExited => _process.HasExited;

        public int? ProcessId
        {
            get
            {
                try
                {
                    // Id throws when no process is associated with the object; that is reported as
                    // null.
                    return _process.Id;
                }
                catch
                {
                    return null;
                }
            }
        }

        public void Kill(bool entireProcessTree)
            => _process.Kill(entireProcessTree);

        public bool WaitForExit(int ms)
            => _process.WaitForExit(ms);
    }
}
