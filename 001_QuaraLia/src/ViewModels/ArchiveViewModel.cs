/*
 * Builds and maintains the archive list of saved chats that are not open in any live session.
 * Refresh bumps a generation counter and snapshots the open chat ids, then RefreshAsyncCore runs
 * LoadRowsSnapshot on a worker thread. There, summaries come from the headless control-plane
 * connection when it is enabled and connected, or from the local disk list otherwise; they are
 * filtered, sorted and joined with machine ownership read from a JSON file under application data.
 * The finished rows are applied on the UI dispatcher only if no newer refresh has started, and
 * restoring or deleting a row triggers another Refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.ViewModels;

public class ArchiveViewModel : ViewModelBase
{
    private readonly ChatHistoryService _chatHistory;
    /// <summary>
    /// Supplies the open sessions, settings, headless connection and shared chat services that
    /// loading, restore and delete rely on.
    /// </summary>
    private readonly MainViewModel _main;

    public ArchiveViewModel(ChatHistoryService chatHistory, MainViewModel main)
    {
        _chatHistory = chatHistory;
        _main = main;
    }

    /// <summary>
    /// Rebuilt wholesale on the UI thread by RefreshAsyncCore, which then raises the HasRows change
    /// itself.
    /// </summary>
    public ObservableCollection<ArchiveRowVM> Rows { get; } = new();

    /// <summary>
    /// Derived from Rows and not notified by collection changes, so it only updates when
    /// RefreshAsyncCore raises it after a rebuild.
    /// </summary>
    public bool HasRows => Rows.Count > 0;

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        private set { _isLoading = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Generation counter: each Refresh increments it and each UI callback compares its captured
    /// value. For example, if refresh 1 (gen 1) finishes after refresh 2 (gen 2) started, its check
    /// 1 != 2 drops its rows and leaves IsLoading alone.
    /// </summary>
    private int _loadGen;

    public void Refresh(string? currentProjectPath)
    {
        var gen = ++_loadGen;
        // Open ids are captured here, before the worker starts, so the worker never reads
        // ChatSessions; matching ignores case, and sessions without a chat id are skipped.
        var openChatIds = new HashSet<string>(
            _main.ChatSessions.Select(s => s.CurrentChatId).Where(id => !string.IsNullOrEmpty(id))!,
            StringComparer.OrdinalIgnoreCase);
        IsLoading = true;
        // The task is discarded because RefreshAsyncCore logs its own errors and always clears
        // IsLoading for the current generation.
        _ = RefreshAsyncCore(
            () => LoadRowsSnapshot(openChatIds),
            a => System.Windows.Application.Current.Dispatcher.Invoke(a),
            gen);
    }

    /// <summary>
    /// Builds the row snapshots on the worker thread: summaries, owner map and machine ids
    /// are resolved here so only the collection update runs on the UI dispatcher.
    /// </summary>
    private IReadOnlyList<ArchiveRowData> LoadRowsSnapshot(ISet<string> openChatIds)
    {
        // Filtering and sorting happen first; the owner map is then read once and looked up per
        // row.
        var items = BuildRows(LoadSummaries(), openChatIds);
        var ownerState = LoadOwnerMap(ChatSyncStatePath());
        var list = new List<ArchiveRowData>(items.Count);
        foreach (var s in items)
        {
            // A chat missing from the map leaves entry null, which ResolveMachinePair turns into
            // no machine chips.
            ownerState.Chats.TryGetValue(s.Id, out var entry);
            var pair = ResolveMachinePair(entry);
            list.Add(new ArchiveRowData(
                s.Id,
                string.IsNullOrWhiteSpace(s.Title) ? "(untitled chat)" : s.Title,
                s.ProjectPath,
                ProjectDisplayName(s.ProjectPath),
                FormatRelativeDate(s.UpdatedAt),
                s.MessageCount,
                pair.CreatedOn,
                pair.Editor));
        }
        return list;
    }

    private IReadOnlyList<ChatHistorySummary> LoadSummaries()
        => LoadSummariesCore(_main.Settings.UseHeadlessControlPlane, _main.SharedHeadlessConnection, () => _chatHistory.ListAll());

    /// <summary>
    /// Archive list source. With the flag ON and a live loopback connection it queries the unified headless list
    /// (<c>chat.listHistory</c>); on any failure (or flag off / no connection) it falls back to the local-disk
    /// <see cref="ChatHistoryService.ListAll"/>.
    /// </summary>
    internal static IReadOnlyList<ChatHistorySummary> LoadSummariesCore(
        bool flagOn,
        QuaraLia.Core.Abstractions.ISharedHeadlessConnection? connection,
        Func<IReadOnlyList<ChatHistorySummary>> diskListAll)
    {
        // Without the flag or a live connection, the disk list is used directly and no request is
        // sent.
        if (!flagOn || connection is null || !connection.IsConnected) return diskListAll();
        try
        {
            // The request is limited to three seconds and waited on synchronously, which runs on
            // the worker thread when reached through Refresh; a timeout throws and lands in the
            // catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var result = connection.SendCommandAsync("chat.listHistory", null, cts.Token).GetAwaiter().GetResult();
            // Only a reply with ok true and a data.chats array is used; any other shape falls back
            // to disk without a log entry.
            if (IsOk(result) && result.TryGetProperty("data", out var data)
                && data.TryGetProperty("chats", out var arr) && arr.ValueKind == JsonValueKind.Array)
                return MapChats(arr);
        }
        catch (Exception ex)
        {
            QuaraLia.Services.DiagnosticLogger.Log("ARCHIVE_LOOPBACK_FALLBACK", ex.Message);
        }
        return diskListAll();
    }

    private static IReadOnlyList<ChatHistorySummary> MapChats(JsonElement arr)
    {
        var list = new List<ChatHistorySummary>(arr.GetArrayLength());
        foreach (var e in arr.EnumerateArray())
        {
            // Missing or mistyped fields become "", null, 0 or default DateTime instead of
            // throwing; a default UpdatedAt shows as "unknown" and sorts last.
            list.Add(new ChatHistorySummary
            {
                Id = Str(e, "id"),
                Title = Str(e, "title"),
                ProjectPath = OptStr(e, "projectPath"),
                CreatedAt = ParseO(e, "createdAt"),
                UpdatedAt = ParseO(e, "updatedAt"),
                MessageCount = Int(e, "messageCount")
            });
        }
        return list;
    }

    private static bool IsOk(JsonElement result)
        => result.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Returns "" when the element is not an object, lacks the property, or the property is not a
    /// string.
    /// </summary>
    private static string Str(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? ""
            : "";

    private static string? OptStr(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()
            : null;

    /// <summary>
    /// A number that does not fit Int32, such as 3.5 or 5000000000, yields 0.
    /// </summary>
    private static int Int(JsonElement obj, string name)
        => obj.ValueKind == JsonValueKind.Object && obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;

    private static DateTime ParseO(JsonElement obj, string name)
    {
        var s = OptStr(obj, name);
        // RoundtripKind keeps a trailing "Z" as a UTC kind, so FormatRelativeDate converts it to
        // local time; an empty or unparsable value gives default.
        return !string.IsNullOrEmpty(s) && DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var dt) ? dt : default;
    }

    internal async Task RefreshAsyncCore(
        Func<IReadOnlyList<ArchiveRowData>> loadRows,
        Action<Action> uiInvoke,
        int gen)
    {
        try
        {
            IReadOnlyList<ArchiveRowData> rows;
            try
            {
                // The loader runs on the thread pool; with Dispatcher.Invoke as uiInvoke, the row
                // update below runs synchronously on the UI thread.
                rows = await Task.Run(loadRows);
                uiInvoke(() =>
                {
                    // A newer Refresh has started, so these rows are stale and are discarded.
                    if (gen != _loadGen) return;
                    Rows.Clear();
                    foreach (var r in rows)
                    {
                        // Declared per iteration and captured by the command lambdas before it is
                        // assigned; setting it after construction makes each command act on its
                        // own row.
                        ArchiveRowVM? rowVm = null;
                        var vm = new ArchiveRowVM
                        {
                            Id = r.Id,
                            Title = r.Title,
                            ProjectPath = r.ProjectPath,
                            ProjectName = r.ProjectName,
                            RelativeDate = r.RelativeDate,
                            MessageCount = r.MessageCount,
                            CreatedMachine = r.CreatedMachine,
                            LastWriterMachine = r.LastWriterMachine,
                            OpenPreviewCommand = new RelayCommand(_ => OpenPreview(rowVm!)),
                            RestoreCommand = new RelayCommand(_ => RestoreRow(rowVm!)),
                            DeleteCommand = new RelayCommand(_ => DeleteRow(rowVm!))
                        };
                        rowVm = vm;
                        Rows.Add(vm);
                    }
                    OnPropertyChanged(nameof(HasRows));
                });
            }
            catch (Exception ex)
            {
                // An error from loading or from the UI update is logged and the existing rows are
                // left as they were.
                QuaraLia.Services.DiagnosticLogger.Log("ARCHIVE_REFRESH_ERROR", ex.Message);
            }
        }
        finally
        {
            // Runs even after failure, but only the latest generation clears IsLoading, so an
            // older load cannot hide the indicator of a newer one.
            uiInvoke(() => { if (gen == _loadGen) IsLoading = false; });
        }
    }

    /// <summary>
    /// Excludes chat IDs that are currently open as a live session anywhere and sorts
    /// the rest by last update, newest first.
    /// </summary>
    public static IReadOnlyList<ChatHistorySummary> BuildRows(IEnumerable<ChatHistorySummary> summaries, ISet<string> openChatIds)
    {
        // Contains uses the set's own comparer (Refresh passes case-insensitive); the descending
        // sort is stable, so chats with equal UpdatedAt keep their input order.
        return summaries
            .Where(s => !openChatIds.Contains(s.Id))
            .OrderByDescending(s => s.UpdatedAt)
            .ToList();
    }

    private static string ChatSyncStatePath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaraLia", "chat-sync-state.json");

    private static string MachineIdPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "QuaraLia", "machine-id.txt");

    /// <summary>
    /// Reads the local machine id. Falls back to
    /// <see cref="Environment.MachineName"/> if the file is missing, empty or unreadable.
    /// </summary>
    public static string ResolveLocalMachineId(string machineIdPath)
    {
        try
        {
            // Surrounding whitespace is trimmed, so a whitespace-only file also falls back to the
            // machine name.
            if (File.Exists(machineIdPath))
            {
                var id = File.ReadAllText(machineIdPath).Trim();
                if (!string.IsNullOrEmpty(id)) return id;
            }
        }
        catch (Exception ex)
        {
            QuaraLia.Services.DiagnosticLogger.Log("ARCHIVE_MACHINEID_LOAD_ERROR", ex.Message);
        }
        return Environment.MachineName;
    }

    /// <summary>
    /// Loads the owner-centric chat sync map. Missing/unreadable file → empty map.
    /// </summary>
    public static ChatSyncStateMap LoadOwnerMap(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                // Camel-case names are read case-insensitively; a literal JSON null deserializes
                // to null and becomes an empty map.
                var map = JsonSerializer.Deserialize<ChatSyncStateMap>(
                    File.ReadAllText(path),
                    _ownerMapJsonOptions) ?? new();
                // Guarantees callers can call TryGetValue on Chats even when the file omits it;
                // malformed JSON is caught below and yields an empty map.
                map.Chats ??= new();
                return map;
            }
        }
        catch (Exception ex)
        {
            QuaraLia.Services.DiagnosticLogger.Log("ARCHIVE_OWNERMAP_LOAD_ERROR", ex.Message);
        }
        return new ChatSyncStateMap();
    }

    /// <summary>
    /// Origin machine label for a chat row, or null when the origin is this machine
    /// or unknown.
    /// </summary>
    public static string? ResolveMachineLabel(string? ownerMachine, string? localMachine)
    {
        if (string.IsNullOrEmpty(ownerMachine)) return null;
        // For example, owner "Desk" with local "desk" returns null, while owner "Laptop" returns
        // "Laptop".
        if (string.Equals(ownerMachine, localMachine, StringComparison.OrdinalIgnoreCase)) return null;
        return ownerMachine;
    }

    /// <summary>
    /// Extracts the two machine-chip ids from one owner-map chat entry.
    /// CreatedOn = OwnerMachine (null when missing or empty) and
    /// Editor = LastWriterMachine only when present AND differing case-insensitively from
    /// OwnerMachine, else null.
    /// </summary>
    public static (string? CreatedOn, string? Editor) ResolveMachinePair(ChatSyncEntryState? state)
    {
        if (state is null) return (null, null);
        var owner = state.OwnerMachine;
        // Without an owner the editor is dropped too: owner "" with last writer "B" gives (null,
        // null).
        if (string.IsNullOrEmpty(owner)) return (null, null);
        var last = state.LastWriterMachine;
        // Owner "A" with last writer "a" gives ("A", null); owner "A" with last writer "B" gives
        // ("A", "B").
        return (owner, !string.IsNullOrEmpty(last) && !string.Equals(last, owner, StringComparison.OrdinalIgnoreCase) ? last : null);
    }

    private void OpenPreview(ArchiveRowVM row) => _main.OpenArchivedChatPreview(row.Id, row.Title, row.ProjectPath);

    private void RestoreRow(ArchiveRowVM row)
    {
        // A chat already open in a session is activated instead of restored a second time; the id
        // match ignores case, and a session without a linked sub-tab falls through to a restore.
        var existing = _main.ChatSessions.FirstOrDefault(s => !string.IsNullOrEmpty(s.CurrentChatId) && string.Equals(s.CurrentChatId, row.Id, StringComparison.OrdinalIgnoreCase))?.LinkedSubTab;
        if (existing is not null)
        {
            _main.ActiveSubTab = existing;
            return;
        }
        // The restored chat is now open, so the following Refresh drops it from the list.
        if (_main.RestoreChatTab(row.ProjectPath, row.Id) is SubTab restored) _main.ActiveSubTab = restored;
        Refresh(row.ProjectPath);
    }

    private async void DeleteRow(ArchiveRowVM row)
    {
        var answer = MessageBox.Show($"Permanently delete \"{row.Title}\"? This cannot be undone.", "Delete Chat", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;
        // Set by the sync callback before it attempts the local delete, so a delete that fails
        // inside the callback is not retried below.
        var removed = false;
        try
        {
            // Record the deletion through the cloud sync so other machines drop it too.
            // Falls back to local delete when the channel is absent.
            var record = _main.SharedChatServices?.CloudSync?.RecordChatDeletionAsync(row.Id, () =>
            {
                removed = true;
                try { _chatHistory.Delete(row.Id); }
                catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("ARCHIVE_DELETE_ERROR", ex.Message); }
            });
            // When the sync service or cloud sync is absent, record is null and removal is left to
            // the local fallback.
            if (record is not null) await record;
        }
        catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("ARCHIVE_DELETE_ERROR", ex.Message); }
        // Covers a missing sync channel, a callback that never ran, and a sync call that threw
        // before reaching the callback.
        if (!removed)
        {
            try { _chatHistory.Delete(row.Id); }
            catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("ARCHIVE_DELETE_ERROR", ex.Message); }
        }
        // A deleted chat must not keep a stale entry in the brief or interrupt stores.
        try { _main.SharedChatServices?.ChatBriefStorage?.Delete(row.Id); }
        catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("ARCHIVE_DELETE_ERROR", ex.Message); }
        // Each cleanup step has its own try, so a failure in one store does not stop the next.
        try { _main.SharedChatServices?.LimitInterruptLatch?.Delete(row.Id); }
        catch (Exception ex) { QuaraLia.Services.DiagnosticLogger.Log("ARCHIVE_DELETE_ERROR", ex.Message); }
        // Reloads so the deleted chat leaves the list.
        Refresh(row.ProjectPath);
    }

    /// <summary>
    /// Whether this row id is already open as a live session.
    /// </summary>
    public static bool ShouldActivateExisting(ISet<string> openChatIds, string rowId)
        => !string.IsNullOrEmpty(rowId) && openChatIds.Contains(rowId);

    private static string ProjectDisplayName(string? projectPath)
    {
        if (string.IsNullOrEmpty(projectPath)) return "No project";
        // Trailing separators are trimmed so "C:\repo\app\" shows "app"; a path like "/" trims to
        // "", which gives an empty name, so the full path is shown instead.
        var name = Path.GetFileName(projectPath.TrimEnd('/', '\\'));
        return string.IsNullOrEmpty(name) ? projectPath : name;
    }

    /// <summary>
    /// Shared by every LoadOwnerMap call, so the options are built only once.
    /// </summary>
    private static readonly JsonSerializerOptions _ownerMapJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Relative label for the last update: "just now", then minutes, hours, days, months
    /// or years ago; "unknown" when no date is set. Uses local time.
    /// </summary>
    public static string FormatRelativeDate(DateTime updatedAt)
    {
        if (updatedAt == default) return "unknown";
        var now = DateTime.Now;
        // UTC values are converted to local time; Local and Unspecified values are assumed to be
        // local already.
        var updated = updatedAt.Kind == DateTimeKind.Utc ? updatedAt.ToLocalTime() : updatedAt;
        var delta = now - updated;
        // A future timestamp, for example from clock skew, is clamped to zero and shows "just
        // now".
        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;

        if (delta.TotalSeconds < 60) return "just now";
        if (delta.TotalMinutes < 60) return $"{(int)delta.TotalMinutes}m ago";
        if (delta.TotalHours  < 24)  return $"{(int)delta.TotalHours}h ago";
        if (delta.TotalDays   < 30)  return $"{(int)delta.TotalDays}d ago";
        // Months are 30-day blocks and years 365-day blocks: 45 days gives "1mo ago", 400 days
        // gives "1y ago", and 90 minutes earlier returns "1h ago".
        if (delta.TotalDays   < 365) return $"{(int)(delta.TotalDays / 30)}mo ago";
        return $"{(int)(delta.TotalDays / 365)}y ago";
    }
}

/// <summary>
/// Worker-built archive row snapshot. The origin fields carry the owner and last
/// writer machine ids.
/// </summary>
internal sealed record ArchiveRowData(
    string Id,
    string Title,
    string? ProjectPath,
    string ProjectName,
    string RelativeDate,
    int MessageCount,
    string? CreatedMachine,
    string? LastWriterMachine);

/// <summary>
/// Plain row model without change notification; RefreshAsyncCore fills it once and wires its three
/// commands to this view model's preview, restore and delete handlers.
/// </summary>
public class ArchiveRowVM
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string? ProjectPath { get; set; }
    public string ProjectName { get; set; } = "";
    public string RelativeDate { get; set; } = "";
    public int MessageCount { get; set; }
    public string? CreatedMachine { get; set; }
    /// <summary>
    /// Drives whether the origin-machine chip is shown; null or empty hides it.
    /// </summary>
    public bool HasCreatedMachine => !string.IsNullOrEmpty(CreatedMachine);
    public string? LastWriterMachine { get; set; }
    /// <summary>
    /// Set only when the last writer differs from the owner, so both chips appear only for chats
    /// edited elsewhere.
    /// </summary>
    public bool HasLastWriterMachine => !string.IsNullOrEmpty(LastWriterMachine);
    public ICommand? OpenPreviewCommand { get; set; }
    public ICommand? RestoreCommand { get; set; }
    public ICommand? DeleteCommand { get; set; }
}
