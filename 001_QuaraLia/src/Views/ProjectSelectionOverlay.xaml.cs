using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;
using Microsoft.Win32;

namespace QuaraLia.Views
{
    /// <summary>
    /// Project Selection Overlay — opens on startup, configures the Host machine for the
    /// chat about to start, lists all known projects. Also handles new/documents/one-time work.
    /// </summary>
    public partial class ProjectSelectionOverlay : UserControl
    {
        // The one-slot "not listed yet" stand-in. A reference no project's machine_id
        // could ever equal.
        private static readonly object NoHostTarget = new object();
        private ProjectRegistryService? _projectRegistry;
        private DocumentsProjectService? _documentsProject;
        private GitService? _git;
        private NewProjectService? _newProject;
        private Func<NewProjectHostResolution>? _resolveHost;
        private Func<string>? _resolveNewProjectsRoot;
        private Func<IReadOnlyList<HostMachineOption>>? _resolveHostMachines;
        private Func<HostPickerLock>? _resolveHostPickerLock;
        private Func<object?>? _resolveHostTarget;
        /// <summary>
        /// Compared by reference only, to tell whether the host question changed. Being weak, it
        /// does not keep the previous target alive; a collected target reads as null and so counts
        /// as changed.
        /// </summary>
        private WeakReference? _hostTarget;
        private bool _hostRefreshPending;
        private string? _desiredHostMachineId;
        private string? _desiredHostMachineName;
        /// <summary>
        /// Set while the picker's ItemsSource and SelectedItem are assigned in code, so the
        /// SelectionChanged they raise is not taken as a user pick.
        /// </summary>
        private bool _applyingHostSelection;
        private const string ReasonHostNotListed = "Not currently listed";
        private bool _documentsProvisioning;
        private bool _newProjectDialogOpen;
        private List<ProjectInfo> _allProjects = new();
        private List<ProjectInfo> _recentProjects = new();
        private List<ProjectNode> _rootNodes = new();
        /// <summary>
        /// Keyed by project path without regard to case, so a tree rebuild keeps a folder's
        /// expanded state even if its path casing differs.
        /// </summary>
        private readonly Dictionary<string, bool> _expandedState = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Space in the search box removes a project only after Up or Down has moved into the list
        /// since the last filter. Otherwise a typed space could delete the first row.
        /// </summary>
        private bool _listNavigated;
        /// <summary>
        /// Bumped on every RefreshProjects so that results from an older directory probe are
        /// dropped.
        /// </summary>
        private int _probeGeneration;

        public event Action<string>? ProjectSelected;
        public event Action? Cancelled;

        public ProjectSelectionOverlay()
        {
            InitializeComponent();
            Loaded += (_, _) => UpdatePlaceholder();
            IsVisibleChanged += (_, e) =>
            {
                // Each time the overlay is shown, projects and hosts are reloaded and any earlier
                // user host choice is dropped.
                if (e.NewValue is bool visible && visible)
                {
                    RefreshProjects();
                    RefreshHostMachines(preserveSelection: false);
                    // Clearing the text raises TextChanged, which filters again and puts the
                    // placeholder back.
                    SearchBox.Text = "";
                    // Queued at Input priority so focus lands once the control has become visible,
                    // not during the visibility change.
                    Dispatcher.BeginInvoke(() => SearchBox.Focus(), DispatcherPriority.Input);
                }
            };
        }

        /// <summary>
        /// The host the user chose in the picker — the <c>machine_id</c> recorded on a NEW
        /// chat, or <c>null</c> for "this machine". Only selectable remote rows and the
        /// eligible local row yield a value; the read-only fixed-for-continuation row (current
        /// host not offered) yields <c>null</c> so reopening a project never writes a
        /// minted claim.
        /// </summary>
        public string? SelectedHostMachineId => ReadBackHostRow()?.MachineId;

        /// <summary>Display name of the chosen host (for "Host: …" labels); <c>null</c> = this machine.</summary>
        public string? SelectedHostMachineName => ReadBackHostRow()?.DisplayName;

        /// <summary>
        /// True read-back of the picker: always the SELECTED row — for the
        /// read-only fixed row either yields null (this chat's claim is untouched,
        /// non-minting), so Confirm can never write a recorded claim there.
        /// </summary>
        private HostMachineOption? ReadBackHostRow()
        {
            // While the picker is fixed, nothing is read back, even if the fixed row is a
            // selectable listed machine.
            if (ResolveHostPickerLock().IsFixed) return null; // read-only fixed row
            if (HostPicker.SelectedItem is not HostMachineOption picked) return null;
            // The local row and disabled rows both yield null, which means "this machine".
            if (picked.IsLocal || !picked.IsSelectable) return null;
            return picked;
        }

        /// <summary>
        /// Machines the picker may list RIGHT NOW — the pure host policy applied:
        /// the device-wide default preselects; an invalid err-local-forever pin is
        /// never a list row but IS confirmed while unavailable before any fallback label.
        /// Without a provider (host service seam unavailable) the Host row is hidden.
        /// </summary>
        private void RefreshHostMachines(bool preserveSelection = false)
        {
            if (_resolveHostMachines == null)
            {
                HostPickerRow.Visibility = Visibility.Collapsed;
                return;
            }
            // Desired store + one-slot target. A changed host target is a new
            // question, so an earlier user re-selection is not carried over to it.
            var target = CurrentHostTarget();
            // A deferred or repeated refresh keeps the user's choice only while the target is the
            // same object as last time.
            if (preserveSelection
                && !ReferenceEquals(_hostTarget?.Target, target))
            {
                preserveSelection = false;
            }
            _hostTarget = new WeakReference(target);
            // After this, a later refresh can bring back only a desire the user sets from here on.
            if (!preserveSelection)
            {
                // A deferred refresh was superseded by a NEW question (project/tab/target
                // change): drop the stale intent so it cannot replay into unrelated rows.
                _desiredHostMachineId = null;
                _desiredHostMachineName = null;
                _hostRefreshPending = false;
            }
            IReadOnlyList<HostMachineOption> rows;
            try { rows = _resolveHostMachines!(); }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("HOST_PICKER",
                    $"host machine provider threw: {ex.GetType().Name}: {ex.Message}");
                // A throwing provider degrades to the local-only list, so the picker still shows a
                // row.
                rows = LocalOnlyRows();
            }
            // Provider success must still leave the local Host row, whatever
            // the provider returned (empty list, or only remote rows).
            if (rows.Count == 0)
            {
                DiagnosticLogger.Log("HOST_PICKER",
                    "host machine provider returned no rows; using the local row.");
                rows = LocalOnlyRows();
            }
            // rows is never empty here, so preselect is non-null: the default row if there is one,
            // otherwise the first.
            var preselect = rows.FirstOrDefault(o => o.IsDefault) ?? rows.FirstOrDefault();
            // A fixed-for-continuation chat selects the current host and LOCKS the
            // picker — the list may not offer an absent machine, so the saved id/name become
            // a synthesized read-only row forced into the Host row's ItemsSource.
            var pickerLock = ResolveHostPickerLock();
            if (pickerLock.IsFixed)
            {
                // With no machine id on the lock, there is no fixed row, and the preselected row
                // is shown instead, still disabled.
                var fixedRow = string.IsNullOrEmpty(pickerLock.MachineId)
                    ? null
                    : rows.FirstOrDefault(o => string.Equals(o.MachineId, pickerLock.MachineId, StringComparison.Ordinal));
                if (fixedRow == null && !string.IsNullOrEmpty(pickerLock.MachineId))
                {
                    fixedRow = new HostMachineOption
                    {
                        MachineId = pickerLock.MachineId,
                        DisplayName = string.IsNullOrWhiteSpace(pickerLock.MachineName)
                            ? pickerLock.MachineId! : pickerLock.MachineName,
                        IsSelectable = false,
                        DisabledReason = ReasonHostNotListed,
                    };
                    // The synthesized row goes onto a copy, so the provider's list is never
                    // changed.
                    rows = new List<HostMachineOption>(rows) { fixedRow };
                }
                // Desired ids are cleared so a later unfixed refresh cannot restore a choice made
                // before the lock.
                _desiredHostMachineId = null; // supersede any stale user-choice intent
                _desiredHostMachineName = null;
                // Both assignments below can raise SelectionChanged; the flag keeps either from
                // being recorded as a user pick.
                _applyingHostSelection = true;
                try
                {
                    HostPicker.ItemsSource = rows;
                    HostPicker.SelectedItem = fixedRow ?? preselect;
                }
                finally { _applyingHostSelection = false; }
                // Disabled after the selection is set. The item-level click handler is then
                // unreachable too.
                HostPicker.IsEnabled = false;
                HostPickerRow.Visibility = Visibility.Visible;
                // The name falls back to the lock's own name when the lock has no machine id.
                ShowHostFixedNotice(fixedRow?.DisplayName ?? pickerLock.MachineName);
                return;
            }
            HostPicker.IsEnabled = true;
            // Only a row that is still selectable and has the same id (ordinal comparison) can
            // restore the user's choice; otherwise the preselect wins.
            var reselect = _desiredHostMachineId == null ? null
                : rows.FirstOrDefault(o => o.IsSelectable && string.Equals(o.MachineId, _desiredHostMachineId, StringComparison.Ordinal));
            // Notice/submit True Agreement: whenever the EFFECTIVE selection
            // isn't the user's desired host, the row now shown says "unavailable — local",
            // and the taxonomy reason for it (CURRENT error only).
            _applyingHostSelection = true;
            try
            {
                HostPicker.ItemsSource = rows;
                HostPicker.SelectedItem = reselect ?? preselect;
            }
            finally { _applyingHostSelection = false; }
            HostPickerRow.Visibility = Visibility.Visible;
            // The notice appears only when the user wanted a remote host and it could not be
            // reselected.
            if (_desiredHostMachineId == null || reselect != null)
                HostFallbackNotice.Visibility = Visibility.Collapsed;
            else
            {
                var desired = rows.FirstOrDefault(o => string.Equals(o.MachineId, _desiredHostMachineId, StringComparison.Ordinal));
                // "List unavailable" means the desired machine is absent and no local row carries
                // a machine id. For example, the local-only fallback rows have no id, so a
                // provider failure produces that wording.
                bool listUnavailable = desired == null
                    && !rows.Any(o => o.IsLocal && !string.IsNullOrEmpty(o.MachineId));
                // Falls back to the remembered name when the machine has dropped out of the list,
                // and to "" only if neither is known.
                var notifyName = desired?.DisplayName ?? _desiredHostMachineName ?? "";
                ShowHostFallbackNotice(notifyName, desired?.DisabledReason, listUnavailable);
            }
        }

        private object? CurrentHostTarget()
        {
            // A missing provider, a null result and a throwing provider all map to the same static
            // object, so none of them counts as a change of target.
            if (_resolveHostTarget == null) return NoHostTarget;
            try { return _resolveHostTarget() ?? NoHostTarget; }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("HOST_PICKER",
                    $"host target provider threw: {ex.GetType().Name}: {ex.Message}");
                return NoHostTarget;
            }
        }

        private HostPickerLock ResolveHostPickerLock()
        {
            if (_resolveHostPickerLock == null) return default;
            try { return _resolveHostPickerLock(); }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("HOST_PICKER",
                    $"host picker mode provider threw: {ex.GetType().Name}: {ex.Message}");
                // A throwing lock provider is treated as fixed with no machine. The picker is
                // disabled, and SelectedHostMachineId yields null.
                return new HostPickerLock(true, null, null); // fail safe: fixed / no write
            }
        }

        /// <summary>
        /// User (re)selecting a host row always becomes the desired claim; programmatic
        /// refresh-driven selection changes are equally benign (write nothing). Selection
        /// that differs from the desired host while the LIST still offers it is a
        /// self-correction (a failed host returned) and must heal rather than clobber the
        /// desired identity.
        /// </summary>
        private void HostPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Programmatic selection from a refresh never changes the desired host.
            if (_applyingHostSelection) return;
            if (HostPicker.SelectedItem is not HostMachineOption picked) return;
            ApplyUserHostPick(picked);
        }

        /// <summary>
        /// A user click on an ITEM row — including re-clicking the already-selected one.
        /// <c>SelectionChanged</c> alone never sees that click (the item is already selected),
        /// which stranded a user on a fallback row whose desired host had since become
        /// available. Attached via the ItemContainerStyle, so it inherits the picker lock
        /// (no-op while read-only) and the <c>IsSelectable</c> gate.
        /// </summary>
        private void HostPickerItem_Clicked(object sender, MouseButtonEventArgs e)
        {
            // Also reached for the already-selected row, where SelectionChanged does not fire. The
            // event args are not read, which lets the test helper pass null.
            if (sender is not ComboBoxItem { DataContext: HostMachineOption picked }) return;
            ApplyUserHostPick(picked);
        }

        private void ApplyUserHostPick(HostMachineOption picked)
        {
            // Clicks on disabled rows still arrive here through the item style, so they are
            // ignored.
            if (!picked.IsSelectable) return;
            // Picking the local row clears the desire. A later refresh then just preselects and
            // shows no fallback notice.
            _desiredHostMachineId = picked.IsLocal ? null : picked.MachineId;
            _desiredHostMachineName = picked.IsLocal ? null : picked.DisplayName;
            HostFallbackNotice.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The always-present local Host row. The device-wide default preselects over
        /// "this machine"; the invalid-pin label is only minted after a remote row was OFFERED
        /// and the CURRENT host error was fetched (see <see cref="RefreshHostMachines"/>).
        /// </summary>
        private static IReadOnlyList<HostMachineOption> LocalOnlyRows()
            => HostMachinePolicy.BuildOptions(
                null, Environment.MachineName, null, false, true, null);

        /// <summary>
        /// Taxonomy-specific notice. <paramref name="listUnavailable"/> means
        /// no host machines could be listed at all (host service unavailable), not that one
        /// machine is down — "unavailable" there would be the misleading claim already fixed
        /// in the project tab.
        /// </summary>
        private void ShowHostFallbackNotice(string machineName, string? reason, bool listUnavailable = false)
        {
            // An empty or whitespace name, such as the "" from RefreshHostMachines, gets a generic
            // subject.
            var name = string.IsNullOrWhiteSpace(machineName) ? "The selected host machine" : machineName;
            if (listUnavailable)
            {
                HostFallbackNotice.Text =
                    $"Host machines can't be listed on this machine right now, so {name} can't be offered — this chat will run here.";
            }
            else
            {
                // Matches DisabledReason text exactly, so these strings must stay identical to
                // what the host rows carry. Any other reason is quoted in parentheses.
                HostFallbackNotice.Text = reason switch
                {
                    "Checking machine capabilities..."
                        => $"{name} is still being checked — this chat will run on this machine unless it becomes available before you choose.",
                    "Not connected to the mesh"
                        => $"{name} can't be checked right now — this machine isn't connected to the mesh. This chat will run on this machine unless the connection returns before you choose.",
                    "Remote hosting not yet available"
                        => "Remote hosting isn't available on this machine — this chat will run here.",
                    null => $"{name} is no longer available — this chat will run on this machine.",
                    _ => $"{name} is no longer available ({reason}) — this chat will run on this machine.",
                };
            }
            HostFallbackNotice.Visibility = Visibility.Visible;
        }

        private void ShowHostFixedNotice(string? hostName)
        {
            HostFallbackNotice.Text = string.IsNullOrWhiteSpace(hostName)
                ? "Host machine is fixed for an existing chat — changing the project keeps its current host."
                : $"Host machine is fixed for an existing chat — this chat stays on {hostName}.";
            HostFallbackNotice.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The SINGLE picker reconciliation entry point and only writer of picker state.
        /// When the drop-down is open, records the new host question by
        /// arming the pending-refresh signal and returns with picker state untouched: no row
        /// source swap, no preselect/desired-slot churn, no collapsed warning, and no data
        /// propagation off <see cref="CurrentHostTarget"/> — so neither the host-target
        /// producer nor the picker-action path can repopulate the open list or
        /// overwrite a just-selected row. If the target changed while open, the arm's capture
        /// forgets the old target's desired host immediately.
        /// </summary>
        public void RefreshHostMachinesIfVisible()
        {
            // A hidden overlay is not refreshed; becoming visible does a full refresh anyway.
            if (!IsVisible) return;
            // Swapping ItemsSource while the list is open would replace the rows under the user's
            // pointer, so the refresh waits for DropDownClosed.
            if (HostPicker.IsDropDownOpen)
            {
                DeferHostRefresh();
                return;
            }
            RefreshHostMachines(preserveSelection: true);
        }

        /// <summary>
        /// Arms the open-drop-down deferral: for a NEW question (a different host target than
        /// the captured one) drops the old desired host so a forgotten machine can't survive
        /// on a pending refresh, then records the target exactly as <see cref="RefreshHostMachines"/>
        /// does on every confirmed refresh.
        /// </summary>
        private void DeferHostRefresh()
        {
            // Armed even when the target is unchanged, so the close handler always reconciles
            // once.
            _hostRefreshPending = true;
            var target = CurrentHostTarget();
            if (!ReferenceEquals(_hostTarget?.Target, target))
            {
                _desiredHostMachineId = null;
                _desiredHostMachineName = null;
                // The new target is recorded here, so the refresh after close sees the same target
                // and keeps whatever the user picks in the meantime.
                _hostTarget = new WeakReference(target);
            }
        }

        /// <summary>
        /// Seam for focused tests: the provider flows through the
        /// real picker state machine without a backend HTTP client (project constraint).
        /// </summary>
        internal void SetHostMachineResolverForTest(
            Func<IReadOnlyList<HostMachineOption>>? resolve)
            => _resolveHostMachines = resolve;

        /// <summary>
        /// Seam for focused tests: the fixed-host picker mode through the real state
        /// machine without a backend HTTP client (project constraint).
        /// </summary>
        internal void SetHostPickerLockForTest(Func<HostPickerLock>? resolve)
            => _resolveHostPickerLock = resolve;

        /// <summary>
        /// Seam for focused tests: the open-drop-down deferral and the
        /// host-target side are exercised through the REAL picker state machine (the
        /// established pattern — this repo has no WPF test-rig harness, so the listening
        /// host-target producers are pinned by source-shape tests instead).
        /// </summary>
        internal void SetHostTargetForTest(Func<object?>? resolve)
            => _resolveHostTarget = resolve;

        internal void RefreshHostMachinesForTest(bool preserveSelection)
            => RefreshHostMachines(preserveSelection);

        /// <summary>Drives the picker-ACTION path: the single shared
        /// handler every real list-row interaction routes through — <c>SelectionChanged</c>
        /// for landing/keyboard selection, <c>PreviewMouseLeftButtonUp</c> for a click
        /// (which covers re-clicking the ALREADY-SELECTED row, where no selection change
        /// fires) — against a real item container's DataContext.</summary>
        internal void ClickHostRowForTest(HostMachineOption option)
            => HostPickerItem_Clicked(new ComboBoxItem { DataContext = option }, null!);

        /// <summary>Records the deferral the drop-down-open guard takes, without needing the
        /// (unopenable headless) drop-down itself — same one method the guard calls.</summary>
        internal void DeferHostRefreshForTest() => DeferHostRefresh();

        internal string? DesiredHostMachineIdForTest => _desiredHostMachineId;
        internal bool HostRefreshPendingForTest
        {
            get => _hostRefreshPending;
            set => _hostRefreshPending = value;
        }

        /// <summary>
        /// Drains the deferral once when the picker's drop-down closes — a no-op unless a
        /// refresh is pending, and reconciled through the SAME entry point with the
        /// open-guard re-checked inside (no other writer path).
        /// </summary>
        private void HostPicker_DropDownClosed(object? sender, EventArgs e)
        {
            // Cleared before refreshing, so a close with nothing pending does nothing.
            if (!_hostRefreshPending) return;
            _hostRefreshPending = false;
            RefreshHostMachines(preserveSelection: true);
        }

        public void Initialize(
            ProjectRegistryService projectRegistry,
            DocumentsProjectService documentsProject,
            GitService git,
            NewProjectService newProject,
            Func<NewProjectHostResolution> resolveHost,
            Func<string> resolveNewProjectsRoot,
            Func<IReadOnlyList<HostMachineOption>>? resolveHostMachines = null,
            Func<HostPickerLock>? resolveHostPickerLock = null,
            Func<object?>? resolveHostTarget = null)
        {
            // All providers are stored before the two refreshes below, which read them.
            _resolveHostPickerLock = resolveHostPickerLock;
            _resolveHostTarget = resolveHostTarget;
            _projectRegistry = projectRegistry;
            _documentsProject = documentsProject;
            _git = git;
            _newProject = newProject;
            _resolveHost = resolveHost;
            _resolveNewProjectsRoot = resolveNewProjectsRoot;
            _resolveHostMachines = resolveHostMachines;
            RefreshProjects();
            RefreshHostMachines(preserveSelection: false);
            SearchBox.Focus();
        }

        public void RefreshProjects()
        {
            if (_projectRegistry == null) return;
            // The registry may still hold entries that were saved before they (or a
            // folder they are nested in) were blacklisted, so filter them out of the loaded
            // list too.
            var registry = _projectRegistry;
            // Materialized once; the predicate below runs it against every project.
            var excludedPaths = registry.GetAutoRegisterBlacklist().ToList();
            bool IsExcludedByBlacklist(ProjectInfo p) =>
                excludedPaths.Any(b =>
                    PathHelper.PathEqualsSafe(p.Path, b) ||
                    PathHelper.IsSubPathOfSafe(p.Path, b));
            var filtered = registry.Projects
                .Where(p => !IsExcludedByBlacklist(p));
            // Newest first. Search covers every project, but the tree shows only the 50 most
            // recent.
            _allProjects = filtered.OrderByDescending(p => p.LastOpened).ToList();
            _recentProjects = _allProjects.Take(50).ToList();
            _rootNodes = BuildTree(_recentProjects);
            ApplyFilter();

            // Check directory existence off the UI thread; update is cosmetic, click handles safety
            var generation = ++_probeGeneration;
            var toProbe = _allProjects.ToList();
            _ = Task.Run(() =>
            {
                // Directory.Exists runs off the UI thread; IsMissing is assigned back on the
                // dispatcher.
                var results = toProbe.Select(p => (p, !Directory.Exists(p.Path))).ToList();
                Dispatcher.BeginInvoke(() =>
                {
                    if (generation != _probeGeneration) return;
                    foreach (var (p, missing) in results) p.IsMissing = missing;
                });
            });
        }

        private void ApplyFilter()
        {
            var filter = SearchBox.Text.Trim();
            List<ProjectNode> display;

            if (string.IsNullOrEmpty(filter))
            {
                // With no filter, the tree is shown, listing children of expanded nodes only.
                display = FlattenTree(_rootNodes);
            }
            else
            {
                display = _allProjects
                    .Where(p => p.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                                p.Path.Contains(filter, StringComparison.OrdinalIgnoreCase))
                    .Select(p => new ProjectNode(p, 0))
                    .ToList();
            }

            ProjectList.ItemsSource = display;
            // Moving the selection also raises SelectionChanged, which hides the missing-folder
            // hint.
            if (display.Count > 0) ProjectList.SelectedIndex = 0;
            _listNavigated = false;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
            UpdatePlaceholder();
        }

        private void UpdatePlaceholder()
        {
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SelectCurrent();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                Cancelled?.Invoke();
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // Stops at the last row rather than wrapping.
                if (ProjectList.Items.Count > 0)
                {
                    if (ProjectList.SelectedIndex < ProjectList.Items.Count - 1)
                        ProjectList.SelectedIndex++;
                    ProjectList.ScrollIntoView(ProjectList.SelectedItem);
                    _listNavigated = true;
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                if (ProjectList.SelectedIndex > 0)
                    ProjectList.SelectedIndex--;
                if (ProjectList.SelectedItem != null)
                    ProjectList.ScrollIntoView(ProjectList.SelectedItem);
                _listNavigated = true;
                e.Handled = true;
            }
            else if (e.Key == Key.Space && string.IsNullOrEmpty(SearchBox.Text) && _listNavigated)
            {
                if (ProjectList.SelectedItem is ProjectNode node)
                {
                    RemoveFromRegistry(node);
                    e.Handled = true;
                }
            }
        }

        private void ProjectList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ProjectList.SelectedItem != null)
                SelectCurrent();
        }

        private void ProjectList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                SelectCurrent();
                e.Handled = true;
            }
            else if (e.Key == Key.Space)
            {
                // Inside the list, Space removes at once. Only nested projects ask for
                // confirmation.
                if (ProjectList.SelectedItem is ProjectNode node)
                {
                    RemoveFromRegistry(node);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Right)
            {
                if (ProjectList.SelectedItem is ProjectNode node && node.HasChildren && !node.IsExpanded)
                {
                    ToggleExpand(node);
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Left)
            {
                if (ProjectList.SelectedItem is ProjectNode node2 && node2.HasChildren && node2.IsExpanded)
                {
                    ToggleExpand(node2);
                    e.Handled = true;
                }
            }
        }

        private void SelectCurrent()
        {
            if (ProjectList.SelectedItem is not ProjectNode node) return;
            OpenProject(node.Project);
        }

        private void OpenProject(ProjectInfo project)
        {
            // The cached flag comes from the background probe. The fresh Directory.Exists call
            // still catches a folder deleted after that probe.
            if (!project.IsMissing && Directory.Exists(project.Path))
            {
                ProjectSelected?.Invoke(project.Path);
            }
            else
            {
                // Dims the row at once and shows the hint until the selection changes.
                project.IsMissing = true;
                MissingHint.Visibility = Visibility.Visible;
            }
        }

        private void ProjectList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            MissingHint.Visibility = Visibility.Collapsed;
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not ProjectNode node) return;
            OpenProject(node.Project);
        }

        private void RemoveButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not ProjectNode node) return;
            RemoveFromRegistry(node);
        }

        private (bool isNested, string? parentName) IsNestedProject(ProjectNode node)
        {
            // The nearest enclosing project still on disk; the longest path is the deepest
            // ancestor. The project's own entry is excluded without regard to case.
            var parent = _allProjects
                .Where(other => !string.Equals(other.Path, node.Project.Path, StringComparison.OrdinalIgnoreCase)
                             && !other.IsMissing
                             && PathHelper.IsSubPathOfSafe(node.Project.Path, other.Path))
                .OrderByDescending(other => other.Path.Length)
                .FirstOrDefault();

            return parent is null ? (false, null) : (true, parent.Name);
        }

        private void RemoveFromRegistry(ProjectNode node)
        {
            if (_projectRegistry == null) return;
            var project = node.Project;
            var (isNested, parentName) = IsNestedProject(node);

            if (isNested)
            {
                var msg = $"{node.Name} is nested inside {parentName}.\n\n"
                        + $"Removing only hides this entry; the folder stays on disk.\n\n"
                        + $"Also blacklist this folder so it isn't auto-added again?";
                var result = MessageBox.Show(msg, "Remove nested project",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No);
                switch (result)
                {
                    case MessageBoxResult.Yes:
                        DoRemove(project, blacklist: true);
                        break;
                    case MessageBoxResult.No:
                        DoRemove(project, blacklist: false);
                        break;
                    default:
                        break; // Cancel
                }
            }
            else
            {
                DoRemove(project, blacklist: false);
            }
        }

        private void DoRemove(ProjectInfo project, bool blacklist)
        {
            if (_projectRegistry == null) return;
            // Captured first, because ApplyFilter below resets the selection to 0.
            var selectedIdx = ProjectList.SelectedIndex;

            if (blacklist)
                _projectRegistry.AddToAutoRegisterBlacklist(project.Path);
            _projectRegistry.RemoveProject(project.Path);
            // Blacklisting also drops every project under the folder, the same rule
            // RefreshProjects uses for blacklisted paths.
            if (blacklist)
                _allProjects.RemoveAll(p =>
                    PathHelper.PathEqualsSafe(p.Path, project.Path) ||
                    PathHelper.IsSubPathOfSafe(p.Path, project.Path));
            else
                _allProjects.RemoveAll(p => PathHelper.PathEqualsSafe(p.Path, project.Path));

            if (blacklist)
            {
                // Keys are copied first, because the dictionary cannot be changed while it is
                // being enumerated.
                foreach (var key in _expandedState.Keys
                    .Where(k => PathHelper.PathEqualsSafe(k, project.Path) ||
                                PathHelper.IsSubPathOfSafe(k, project.Path))
                    .ToList())
                    _expandedState.Remove(key);
            }
            else
            {
                _expandedState.Remove(project.Path);
            }
            _recentProjects = _allProjects.Take(50).ToList();
            _rootNodes = BuildTree(_recentProjects);
            ApplyFilter();

            if (ProjectList.Items.Count == 0)
            {
                SearchBox.Focus();
                return;
            }

            // Keeps the cursor in place, or moves it to the new last row. For example, removing
            // row 4 of 5 leaves 4 rows, so row 3 is selected.
            var newIdx = Math.Min(selectedIdx, ProjectList.Items.Count - 1);
            if (newIdx >= 0)
            {
                ProjectList.SelectedIndex = newIdx;
                ProjectList.ScrollIntoView(ProjectList.SelectedItem);
                // Forces the item container to be generated, so ContainerFromIndex below can find
                // it.
                ProjectList.UpdateLayout();

                var listBoxItem = ProjectList.ItemContainerGenerator.ContainerFromIndex(newIdx) as ListBoxItem;
                if (listBoxItem != null)
                    listBoxItem.Focus();
                else
                    ProjectList.Focus();
            }
        }

        // --- Tree helpers ---

        private List<ProjectNode> BuildTree(List<ProjectInfo> projects)
        {
            // Shorter paths come first, so an ancestor is already in the tree before any of its
            // descendants. For example, C:\a (4 chars) is placed before C:\a\b (6).
            var sorted = projects.OrderBy(p => p.Path.Length).ToList();
            var roots = new List<ProjectNode>();

            foreach (var project in sorted)
            {
                var parent = FindParentNode(roots, project);
                var node = parent != null
                    ? new ProjectNode(project, parent.Depth + 1)
                    : new ProjectNode(project, 0);

                // Nodes start collapsed unless their path was expanded before.
                if (_expandedState.TryGetValue(project.Path, out var wasExpanded) && wasExpanded)
                    node.IsExpanded = true;

                if (parent != null)
                    parent.Children.Add(node);
                else
                    roots.Add(node);
            }

            // Siblings at each level are ordered newest first, even though they were inserted
            // shortest path first.
            roots.Sort((a, b) => b.Project.LastOpened.CompareTo(a.Project.LastOpened));
            SortChildrenRecursive(roots);
            return roots;
        }

        private static ProjectNode? FindParentNode(List<ProjectNode> nodes, ProjectInfo project)
        {
            foreach (var node in nodes)
            {
                // Descends to the deepest containing node. Only the first matching sibling is
                // searched.
                if (PathHelper.IsSubPathOfSafe(project.Path, node.Project.Path))
                    return FindParentNode(node.Children, project) ?? node;
            }
            return null;
        }

        private static void SortChildrenRecursive(List<ProjectNode> nodes)
        {
            foreach (var node in nodes)
            {
                if (node.Children.Count > 0)
                {
                    node.Children.Sort((a, b) => b.Project.LastOpened.CompareTo(a.Project.LastOpened));
                    SortChildrenRecursive(node.Children);
                }
            }
        }

        private static List<ProjectNode> FlattenTree(List<ProjectNode> roots)
        {
            var result = new List<ProjectNode>();
            foreach (var node in roots)
                FlattenNode(node, result);
            return result;
        }

        private static void FlattenNode(ProjectNode node, List<ProjectNode> result)
        {
            result.Add(node);
            // Children of a collapsed node are left out of the flat list.
            if (!node.IsExpanded) return;
            foreach (var child in node.Children)
                FlattenNode(child, result);
        }

        private void ToggleExpand_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not ProjectNode node) return;
            ToggleExpand(node);
        }

        private void ToggleExpand(ProjectNode node)
        {
            node.IsExpanded = !node.IsExpanded;
            // Stored by path, so the state survives BuildTree creating new nodes.
            _expandedState[node.Project.Path] = node.IsExpanded;

            // Captured before ApplyFilter resets the selection. The match is on ProjectInfo,
            // because filtered lists hold new node objects.
            var selectedProject = (ProjectList.SelectedItem as ProjectNode)?.Project;
            ApplyFilter();

            if (selectedProject is not null)
            {
                if (ProjectList.ItemsSource is List<ProjectNode> filteredList)
                {
                    var idx = filteredList.FindIndex(n => ReferenceEquals(n.Project, selectedProject));
                    if (idx >= 0)
                    {
                        ProjectList.SelectedIndex = idx;
                        _listNavigated = true;
                    }
                }
            }
        }

        // --- Other actions ---

        private void BrowseFolder_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { Title = "Select Project Folder" };
            // A null result (closed without choosing) is treated as cancel.
            if (!dlg.ShowDialog().GetValueOrDefault()) return;

            var path = dlg.FolderName;
            // A chosen folder is opened directly and is not added to the registry here.
            if (!Directory.Exists(path)) return;

            ProjectSelected?.Invoke(path);
        }

        private void OneTimeWork_Click(object sender, MouseButtonEventArgs e)
        {
            // The scratch root is created and blacklisted first. The blacklist also covers
            // subfolders, so one-time folders under it stay out of the project list.
            var scratchPath = PathHelper.ScratchFolderPath;
            Directory.CreateDirectory(scratchPath);
            _projectRegistry?.AddToAutoRegisterBlacklist(scratchPath);

            var workDir = PathHelper.CreateOneTimeWorkFolder();
            ProjectSelected?.Invoke(workDir);
        }

        private void NewProject_Click(object sender, MouseButtonEventArgs e)
        {
            if (_newProject == null || _git == null || _resolveHost == null || _resolveNewProjectsRoot == null)
                return;
            // Re-entrancy guard — the card has no IsEnabled affordance,
            // so a repeated click (or one before the root resolution below) spawned an
            // independent modal with its own root snapshot → later OK could create or
            // register under a stale root.
            if (_newProjectDialogOpen) return;
            _newProjectDialogOpen = true;
            try
            {
                // The dialog gets the root resolver itself rather than a snapshot, and the flag
                // allows only one dialog at a time.
                var dialog = new NewProjectDialog(_newProject, _git, _resolveNewProjectsRoot, _resolveHost)
                {
                    Owner = Window.GetWindow(this),
                };
                if (dialog.ShowDialog() == true && dialog.CreatedPath is { } path)
                    ProjectSelected?.Invoke(path);
            }
            finally { _newProjectDialogOpen = false; }
        }

        private async void Documents_Click(object sender, MouseButtonEventArgs e)
        {
            if (_documentsProject == null || _git == null) return;
            // Re-entrancy guard. The card has no IsEnabled affordance,
            // so a second click during provisioning started another provisioning run.
            if (_documentsProvisioning) return;
            _documentsProvisioning = true;
            try
            {
                // Copied into locals, so the background task works with the services captured at
                // click time.
                var git = _git;
                var docs = _documentsProject;
                // Task.Run unwraps the async lambda. The await resumes on the UI thread, so
                // ProjectSelected is raised there.
                var claimedPath = await Task.Run(() => docs.EnsureProvisionedAsync(git));
                ProjectSelected?.Invoke(claimedPath);
            }
            finally { _documentsProvisioning = false; }
        }
    }
}
