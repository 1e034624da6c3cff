using System;
using System.Threading;
using System.Threading.Tasks;
using QuaraLia.Core;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

/// <summary>
/// The Mac node's "Check for Updates Now" engine — the node-side twin of
/// <see cref="QuaraLia.Core.Mesh.MachineUpdater"/>:
/// <list type="number">
///   <item>fetch the published node manifest;</item>
///   <item>a missing manifest, a blank version, or a failed fetch → report, no launch;</item>
///   <item><c>remote &gt; local</c> → launch the installer and reply "updating to X"; the installer
///         replaces this daemon and the service restarts into the new build;</item>
///   <item><c>remote == local</c> → "no update" and nothing launches;</item>
///   <item>anything else → "could not determine", nothing launches.</item>
/// </list>
/// The manifest is read UNTRIMMED so a padded <c>version</c> reaches the checker's strict validator
/// instead of being healed here.
/// </summary>
internal sealed class MacNodeUpdater : IMachineUpdater
{
    private const string LogCategory = "HEADLESS_UPDATE";

    private readonly MacNodeUpdateChecker _checker;
    private readonly IInstallerLauncher _launcher;
    private readonly string _ownVersion;
    private readonly Func<bool> _isMacOs;
    private readonly InstallerLaunchCoordinator _launchGate;

    /// <summary>
    /// The <see cref="InstallerLaunchCoordinator"/> keeps a second request from launching the installer
    /// while an apply is already in flight.
    /// </summary>
    internal MacNodeUpdater(
        MacNodeUpdateChecker checker,
        IInstallerLauncher launcher,
        string ownVersion,
        Func<bool>? isMacOs = null,
        Func<DateTime>? now = null,
        InstallerLaunchCoordinator? launchGate = null)
    {
        _checker = checker ?? throw new ArgumentNullException(nameof(checker));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _ownVersion = ownVersion ?? "";
        // Injectable so tests can exercise both the macOS and the non-macOS path.
        _isMacOs = isMacOs ?? (static () => OperatingSystem.IsMacOS());
        // Without a shared coordinator, single-flight covers only launches made through this
        // updater instance.
        _launchGate = launchGate ?? new InstallerLaunchCoordinator(null, now);
    }

    /// <summary>
    /// Runs the Mac-node update check on a manual request. Read error / no manifest → "could not
    /// check"; <c>remote &gt; local</c> → installer launch → <see cref="MachineUpdateOutcome.Updating"/>
    /// with "node restarting" wording; <c>remote == local</c> → "up to date", no launch.
    /// </summary>
    public async Task<MachineUpdateResult> CheckAndUpdateAsync(CancellationToken ct)
    {
        // This node can only ever be macOS — but guard explicitly.
        // Running the update on any other OS is a programming error, not a user condition.
        if (!_isMacOs())
        {
            return new MachineUpdateResult(MachineUpdateOutcome.NotAMacNode, _ownVersion, null,
                "This node cannot self-update — a published bundle exists only for macOS nodes.");
        }

        MacNodeUpdateChecker.MacNodeManifest? manifest;
        try
        {
            // The catch also takes cancellation, so a cancelled check reports CheckFailed rather
            // than throwing.
            manifest = await _checker.FetchAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogCategory, $"manual update check failed (fetch: {ex.GetType().Name}: {ex.Message})");
            return new MachineUpdateResult(MachineUpdateOutcome.CheckFailed, _ownVersion, null,
                "Could not check for updates right now — the version manifest was unavailable. Try again later.");
        }

        // A blank version gets the same reply as a failed fetch; nothing is launched.
        if (manifest == null || string.IsNullOrWhiteSpace(manifest.Version))
        {
            CoreDiagnostics.Log(LogCategory, "manual update check failed (manifest missing or has no version)");
            return new MachineUpdateResult(MachineUpdateOutcome.CheckFailed, _ownVersion, null,
                "Could not check for updates right now — the version manifest was unavailable. Try again later.");
        }
        var remote = manifest.Version; // UNTRIMMED on purpose — padded version must reach the Strict gate

        var decision = _checker.Evaluate(_ownVersion, remote);
        switch (decision)
        {
            case UpdateDecision.UpToDate:
                return new MachineUpdateResult(MachineUpdateOutcome.UpToDate, _ownVersion, remote,
                    $"This node is up to date (version {_ownVersion}).");

            case UpdateDecision.NewerAvailable:
                return Apply(remote);

            // Any verdict other than the two above, including a version the checker rejects,
            // reports CheckFailed and launches nothing.
            default:
                return new MachineUpdateResult(MachineUpdateOutcome.CheckFailed, _ownVersion, remote,
                    "Could not determine whether an update is available. Try again later.");
        }
    }

    private MachineUpdateResult Apply(string remote)
    {
        // A second request while an apply is running reports Updating instead of a failure,
        // because the node is already restarting.
        if (!_launchGate.TryBeginLaunch())
        {
            CoreDiagnostics.Log(LogCategory, "manual update requested but an apply is already in flight — not launching again");
            return new MachineUpdateResult(MachineUpdateOutcome.Updating, _ownVersion, remote,
                $"An update to {remote} is already being applied; the node will restart.");
        }
        try
        {
            _launcher.Launch();
        }
        catch (Exception ex)
        {
            // The single-flight claim must not outlive a launch that never ran — restore the gate.
            _launchGate.AbortLaunch();
            // Logged only after the gate is restored, so the next request can try the launch
            // again.
            CoreDiagnostics.Log(LogCategory, $"manual update launch failed ({ex.GetType().Name}: {ex.Message}) — daemon left running");
            return new MachineUpdateResult(MachineUpdateOutcome.CheckFailed, _ownVersion, remote,
                "An update is available, but starting the installer failed. Try again later.");
        }

        CoreDiagnostics.Log(LogCategory, $"manual update: newer node {remote} > {_ownVersion} — launched installer (it will bootout and replace this daemon)");
        return new MachineUpdateResult(MachineUpdateOutcome.Updating, _ownVersion, remote,
            $"Update to {remote} started; the node will restart. (This node was on {_ownVersion}.)");
    }
}
