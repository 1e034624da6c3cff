/*
 * Builds the info panel for one chat session. Identity, the model label, sub-chats and commands
 * are set once in the constructor from the session. Creation time, token usage, the linked task
 * and open team tasks are loaded later. LoadAsync starts the separate token-stats load alongside a
 * thread-pool run of LoadInternal. LoadInternal reads four sources in turn and sends the results
 * back to bound properties through RunOnUI. Each section has its own loading flag, cleared on
 * success or failure, so one failing read leaves the others unaffected.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels
{
    /// <summary>
    /// Nearly every property has a private setter, so only the constructor and the loader change
    /// what the view shows. String fields start as placeholders until the loader replaces them.
    /// </summary>
    public class ChatInfoViewModel : ViewModelBase
    {
        /// <summary>
        /// Kept so the background loader can reach the session's services after construction.
        /// </summary>
        private readonly ChatSessionViewModel _session;

        public string ChatId { get; }
        public string WorkingDirectory { get; }
        public bool HasWorkingDirectory { get; }
        /// <summary>
        /// Set once in the constructor: the CLI label with the model name, the registry provider's
        /// name and default model, or "Unknown".
        /// </summary>
        public string CognitText { get; }

        /// <summary>
        /// Starts as a loading placeholder. It ends either as a formatted local date with its
        /// relative age, or as a dash.
        /// </summary>
        private string _createdAtText = "Loading…";
        public string CreatedAtText
        {
            get => _createdAtText;
            private set => SetProperty(ref _createdAtText, value);
        }
        /// <summary>
        /// Each of the four loading flags starts true and is cleared only by its own section of
        /// LoadInternal, whether that section succeeds or throws.
        /// </summary>
        private bool _isCreatedLoading = true;
        public bool IsCreatedLoading
        {
            get => _isCreatedLoading;
            private set => SetProperty(ref _isCreatedLoading, value);
        }

        private bool _isTokenStatsLoading = true;
        public bool IsTokenStatsLoading
        {
            get => _isTokenStatsLoading;
            private set => SetProperty(ref _isTokenStatsLoading, value);
        }

        private bool _isTaskLoading = true;
        public bool IsTaskLoading
        {
            get => _isTaskLoading;
            private set => SetProperty(ref _isTaskLoading, value);
        }

        private bool _isTeamTasksLoading = true;
        public bool IsTeamTasksLoading
        {
            get => _isTeamTasksLoading;
            private set => SetProperty(ref _isTeamTasksLoading, value);
        }

        /// <summary>
        /// These hold zero blocks until the token section of LoadInternal assigns the aggregated
        /// values.
        /// </summary>
        private TokenBlock _last24h = new(0, 0, 0, 0);
        public TokenBlock Last24h
        {
            get => _last24h;
            private set => SetProperty(ref _last24h, value);
        }
        private TokenBlock _allTime = new(0, 0, 0, 0);
        public TokenBlock AllTime
        {
            get => _allTime;
            private set => SetProperty(ref _allTime, value);
        }
        private System.Collections.Generic.List<ModelTokenRow> _byModel = new();
        public System.Collections.Generic.List<ModelTokenRow> ByModel
        {
            get => _byModel;
            private set => SetProperty(ref _byModel, value);
        }
        private int _turnCount;
        public int TurnCount
        {
            get => _turnCount;
            private set => SetProperty(ref _turnCount, value);
        }

        // ----- Pre-formatted display strings (populated on UI thread by FormatTokens) -----
        private string _last24hInputText = "—";
        public string Last24hInputText
        {
            get => _last24hInputText;
            private set => SetProperty(ref _last24hInputText, value);
        }
        private string _last24hOutputText = "—";
        public string Last24hOutputText
        {
            get => _last24hOutputText;
            private set => SetProperty(ref _last24hOutputText, value);
        }
        private string _last24hCacheReadText = "—";
        public string Last24hCacheReadText
        {
            get => _last24hCacheReadText;
            private set => SetProperty(ref _last24hCacheReadText, value);
        }
        private string _last24hCacheCreationText = "—";
        public string Last24hCacheCreationText
        {
            get => _last24hCacheCreationText;
            private set => SetProperty(ref _last24hCacheCreationText, value);
        }
        private string _allTimeInputText = "—";
        public string AllTimeInputText
        {
            get => _allTimeInputText;
            private set => SetProperty(ref _allTimeInputText, value);
        }
        private string _allTimeOutputText = "—";
        public string AllTimeOutputText
        {
            get => _allTimeOutputText;
            private set => SetProperty(ref _allTimeOutputText, value);
        }
        private string _allTimeCacheReadText = "—";
        public string AllTimeCacheReadText
        {
            get => _allTimeCacheReadText;
            private set => SetProperty(ref _allTimeCacheReadText, value);
        }
        private string _allTimeCacheCreationText = "—";
        public string AllTimeCacheCreationText
        {
            get => _allTimeCacheCreationText;
            private set => SetProperty(ref _allTimeCacheCreationText, value);
        }
        private string _turnCountText = "—";
        public string TurnCountText
        {
            get => _turnCountText;
            private set => SetProperty(ref _turnCountText, value);
        }
        /// <summary>
        /// Built in the background and assigned as a whole new list, so a binding sees one property
        /// change rather than item changes.
        /// </summary>
        private System.Collections.Generic.List<ModelTokenDisplay> _byModelDisplay = new();
        public System.Collections.Generic.List<ModelTokenDisplay> ByModelDisplay
        {
            get => _byModelDisplay;
            private set => SetProperty(ref _byModelDisplay, value);
        }

        /// <summary>
        /// Inside this class the name Task in an expression refers to this property, which is why
        /// task creation below spells out System.Threading.Tasks.Task.
        /// </summary>
        private TaskSpec? _task;
        public TaskSpec? Task
        {
            get => _task;
            private set => SetProperty(ref _task, value);
        }
        private bool _hasTask;
        public bool HasTask
        {
            get => _hasTask;
            private set => SetProperty(ref _hasTask, value);
        }

        /// <summary>
        /// Filled from the loaded task. All three stay empty when no task is found or the task
        /// section fails.
        /// </summary>
        private string _taskTitle = "";
        public string TaskTitle
        {
            get => _taskTitle;
            private set => SetProperty(ref _taskTitle, value);
        }
        private string _taskStatusText = "";
        public string TaskStatusText
        {
            get => _taskStatusText;
            private set => SetProperty(ref _taskStatusText, value);
        }
        private string _taskGoalPreview = "";
        public string TaskGoalPreview
        {
            get => _taskGoalPreview;
            private set => SetProperty(ref _taskGoalPreview, value);
        }

        /// <summary>
        /// Copied from the session's sub-chat items at construction. The count and flag are fixed
        /// then and do not follow later changes to this collection.
        /// </summary>
        public ObservableCollection<SubChatItemViewModel> SubChats { get; }
        public int SubChatCount { get; }
        public bool HasSubChats { get; }

        /// <summary>
        /// Title and status pairs for backlog features created by this chat that are still open.
        /// </summary>
        private System.Collections.Generic.List<BacklogFeatureInfo> _teamTasks = new();
        public System.Collections.Generic.List<BacklogFeatureInfo> TeamTasks
        {
            get => _teamTasks;
            private set => SetProperty(ref _teamTasks, value);
        }
        private int _teamTaskCount;
        public int TeamTaskCount
        {
            get => _teamTaskCount;
            private set => SetProperty(ref _teamTaskCount, value);
        }
        private bool _hasTeamTasks;
        public bool HasTeamTasks
        {
            get => _hasTeamTasks;
            private set => SetProperty(ref _hasTeamTasks, value);
        }

        public RelayCommand CopyChatIdCommand { get; }
        public RelayCommand CopyFolderCommand { get; }
        public RelayCommand OpenFolderCommand { get; }
        public RelayCommand OpenTaskCommand { get; }
        public RelayCommand OpenSubChatsCommand { get; }
        public RelayCommand OpenTeamCommand { get; }

        /// <summary>
        /// A separate view model with its own load, which LoadAsync runs in parallel with
        /// LoadInternal.
        /// </summary>
        public TokenStatsViewModel TokenStats { get; }

        /// <summary>
        /// Set by the owner of this view model. The commands invoke these callbacks and do nothing
        /// while they are unset.
        /// </summary>
        public Action<TaskSpec>? OnOpenTask { get; set; }
        public Action? OnOpenSubChats { get; set; }
        public Action? OnOpenTeam { get; set; }

        public ChatInfoViewModel(ChatSessionViewModel session)
        {
            _session = session;
            // Null ids and folders become empty strings, so the command guards test for emptiness
            // only.
            ChatId = session.CurrentChatId ?? "";
            WorkingDirectory = session.WorkingDirectory ?? "";
            HasWorkingDirectory = !string.IsNullOrEmpty(WorkingDirectory);

            if (session.MainChatProviderId == null)
            {
                CognitText = $"Claude CLI · {session.ModelName}";
            }
            else
            {
                // A null registry or an unknown id both lead to the "Unknown" label.
                var provider = session.Services.ProviderRegistry?.GetById(session.MainChatProviderId);
                CognitText = provider != null
                    ? $"{provider.Name} · {provider.DefaultModelId}"
                    : "Unknown";
            }

            // The count and flag are taken from this snapshot once and never recomputed.
            SubChats = new ObservableCollection<SubChatItemViewModel>(session.SubChatItems);
            SubChatCount = SubChats.Count;
            HasSubChats = SubChatCount > 0;

            TokenStats = new TokenStatsViewModel(session);

            // The can-execute guards keep the clipboard and Explorer commands disabled when there
            // is no id or folder.
            CopyChatIdCommand = new RelayCommand(() => System.Windows.Clipboard.SetText(ChatId),
                () => !string.IsNullOrEmpty(ChatId));
            CopyFolderCommand = new RelayCommand(() => System.Windows.Clipboard.SetText(WorkingDirectory),
                () => HasWorkingDirectory);
            // The folder is wrapped in quotes so a path containing spaces reaches Explorer as one
            // argument.
            OpenFolderCommand = new RelayCommand(() => Process.Start("explorer.exe", $"\"{WorkingDirectory}\""),
                () => HasWorkingDirectory);
            // HasTask and Task are set together on the UI thread. The null check repeats the guard
            // when the command runs.
            OpenTaskCommand = new RelayCommand(() =>
            {
                if (Task != null) OnOpenTask?.Invoke(Task);
            }, () => HasTask);
            // These two have no can-execute guard, so they stay enabled even when there are no
            // sub-chats or team tasks.
            OpenSubChatsCommand = new RelayCommand(() => OnOpenSubChats?.Invoke());
            OpenTeamCommand = new RelayCommand(() => OnOpenTeam?.Invoke());
        }

        /// <summary>
        /// Both loads are started before waiting, so they run concurrently. The returned task
        /// finishes when both have finished. LoadInternal catches its own exceptions per section.
        /// </summary>
        public Task LoadAsync()
        {
            var tokensTask = TokenStats.LoadAsync();
            // Moved to the thread pool because the history, stats, task and backlog reads below
            // are synchronous calls.
            var createdTask = System.Threading.Tasks.Task.Run(() => LoadInternal());
            return System.Threading.Tasks.Task.WhenAll(tokensTask, createdTask);
        }

        /// <summary>
        /// Runs off the UI thread. Values are computed here, and bound properties are assigned only
        /// inside RunOnUI callbacks. The sections run in a fixed order, each in its own try block,
        /// so an exception logs a tag and clears just that section's flag.
        /// </summary>
        private void LoadInternal()
        {
            try
            {
                // With no chat id the history is not read, and the text falls through to the dash.
                var entry = !string.IsNullOrEmpty(ChatId) ? _session.Services.ChatHistory.Load(ChatId) : null;
                DateTime? createdUtc = entry?.CreatedAt;
                string createdText;
                if (createdUtc.HasValue)
                {
                    // Both sides of the subtraction are local times. Example: a chat created 90
                    // minutes ago gives the full date and 24-hour time, then "1 hour ago", because
                    // the hours are truncated.
                    var local = createdUtc.Value.ToLocalTime();
                    var relative = FormatRelativeTime(DateTime.Now - local);
                    createdText = $"{local:MMMM d, yyyy HH:mm} · {relative}";
                }
                else
                {
                    createdText = "—";
                }
                RunOnUI(() => { CreatedAtText = createdText; IsCreatedLoading = false; });
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHAT_INFO_LOAD", $"created: {ex.Message}");
                RunOnUI(() => { CreatedAtText = "—"; IsCreatedLoading = false; });
            }

            try
            {
                // Without a stats service the section shows zero totals and a turn count of 0
                // rather than staying in a loading state.
                var stats = _session.Services.TokenStats;
                TokenAggregation agg;
                if (stats != null)
                {
                    // Every record is loaded, and Aggregate keeps only this chat's records.
                    var all = stats.LoadAll();
                    agg = Aggregate(all, ChatId);
                }
                else
                {
                    agg = new TokenAggregation
                    {
                        Last24h = new TokenBlock(0, 0, 0, 0),
                        AllTime = new TokenBlock(0, 0, 0, 0),
                        ByModel = new System.Collections.Generic.List<ModelTokenRow>(),
                        TurnCount = 0
                    };
                }
                // The per-model strings are formatted here in the background. The totals are
                // formatted inside the UI callback below.
                var byModelDisplay = agg.ByModel.Select(m => new ModelTokenDisplay(
                    m.Model,
                    FormatTokens(m.Totals.Input),
                    FormatTokens(m.Totals.Output),
                    FormatTokens(m.Totals.CacheRead),
                    FormatTokens(m.Totals.CacheCreation))).ToList();

                RunOnUI(() =>
                {
                    Last24h = agg.Last24h;
                    AllTime = agg.AllTime;
                    ByModel = agg.ByModel;
                    TurnCount = agg.TurnCount;

                    Last24hInputText = FormatTokens(agg.Last24h.Input);
                    Last24hOutputText = FormatTokens(agg.Last24h.Output);
                    Last24hCacheReadText = FormatTokens(agg.Last24h.CacheRead);
                    Last24hCacheCreationText = FormatTokens(agg.Last24h.CacheCreation);
                    AllTimeInputText = FormatTokens(agg.AllTime.Input);
                    AllTimeOutputText = FormatTokens(agg.AllTime.Output);
                    AllTimeCacheReadText = FormatTokens(agg.AllTime.CacheRead);
                    AllTimeCacheCreationText = FormatTokens(agg.AllTime.CacheCreation);
                    TurnCountText = agg.TurnCount.ToString();
                    ByModelDisplay = byModelDisplay;

                    IsTokenStatsLoading = false;
                });
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHAT_INFO_LOAD", $"tokens: {ex.Message}");
                RunOnUI(() => IsTokenStatsLoading = false);
            }

            try
            {
                // A missing task service or no task for this chat gives null. That clears HasTask
                // and leaves the text fields empty.
                var task = _session.Services.TaskSpec?.GetTask(ChatId);
                // Goals longer than 200 characters are cut to their first 200; for example, a
                // 250-character goal keeps characters 0 to 199. A null or empty goal gives an
                // empty preview.
                var goalPreview = task?.Goal is { Length: > 0 } goal
                    ? (goal.Length > 200 ? goal[..200] : goal)
                    : "";
                RunOnUI(() =>
                {
                    Task = task;
                    HasTask = task != null;
                    TaskTitle = task?.Title ?? "";
                    TaskStatusText = task != null ? task.Status.ToString() : "";
                    TaskGoalPreview = goalPreview;
                    IsTaskLoading = false;
                });
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHAT_INFO_LOAD", $"task: {ex.Message}");
                RunOnUI(() => IsTaskLoading = false);
            }

            try
            {
                // Filtering by chat and status happens here, through FilterTeamTasks, on whatever
                // GetFeatures returns for a null argument.
                var all = _session.Services.Backlog.GetFeatures(null);
                var filtered = FilterTeamTasks(all, ChatId);
                var infos = filtered
                    .Select(f => new BacklogFeatureInfo(f.Title ?? f.RawIdea, f.Status.ToString()))
                    .ToList();
                RunOnUI(() =>
                {
                    TeamTasks = infos;
                    TeamTaskCount = infos.Count;
                    HasTeamTasks = infos.Count > 0;
                    IsTeamTasksLoading = false;
                });
            }
            catch (Exception ex)
            {
                DiagnosticLogger.Log("CHAT_INFO_LOAD", $"team: {ex.Message}");
                RunOnUI(() => IsTeamTasksLoading = false);
            }
        }

        /// <summary>
        /// Below 1,000 the plain number is shown, below a million one decimal with k, otherwise two
        /// decimals with M. The decimal separator is always a dot regardless of culture. Examples:
        /// 999 gives "999", 12,345 gives "12.3k" and 2,500,000 gives "2.50M". Negative values take
        /// the first branch.
        /// </summary>
        public static string FormatTokens(long n) => n switch
        {
            < 1_000 => n.ToString(),
            < 1_000_000 => string.Format(CultureInfo.InvariantCulture, "{0:F1}k", n / 1_000.0),
            _ => string.Format(CultureInfo.InvariantCulture, "{0:F2}M", n / 1_000_000.0)
        };

        /// <summary>
        /// Negative spans, meaning a time in the future, and spans under one minute both give "just
        /// now". Each unit truncates toward zero, so 59 minutes 59 seconds gives "59 minutes ago"
        /// and 47 hours gives "1 day ago".
        /// </summary>
        public static string FormatRelativeTime(TimeSpan elapsed)
        {
            if (elapsed.Ticks < 0) return "just now";
            if (elapsed.TotalMinutes < 1) return "just now";
            if (elapsed.TotalHours < 1)
            {
                var minutes = (int)elapsed.TotalMinutes;
                return minutes == 1 ? "1 minute ago" : $"{minutes} minutes ago";
            }
            if (elapsed.TotalDays < 1)
            {
                var hours = (int)elapsed.TotalHours;
                return hours == 1 ? "1 hour ago" : $"{hours} hours ago";
            }
            var days = (int)elapsed.TotalDays;
            return days == 1 ? "1 day ago" : $"{days} days ago";
        }

        /// <summary>
        /// Sums one chat's records into all-time totals, totals for the last 24 hours, per-model
        /// totals and a turn count equal to the number of matching records. Passing now fixes the
        /// clock. It is compared with record timestamps without any time-zone conversion.
        /// </summary>
        public static TokenAggregation Aggregate(
            System.Collections.Generic.IReadOnlyList<TokenUsageRecord> records,
            string chatId,
            DateTime? now = null)
        {
            var nowUtc = now ?? DateTime.UtcNow;
            var cutoff24h = nowUtc.AddHours(-24);

            // This is ordinal string equality, so an empty chat id matches only records whose id
            // is also empty.
            var chatRecords = records.Where(r => r.ChatId == chatId).ToList();

            long allInput = 0, allOutput = 0, allCacheRead = 0, allCacheCreation = 0;
            long h24Input = 0, h24Output = 0, h24CacheRead = 0, h24CacheCreation = 0;
            var byModel = new System.Collections.Generic.Dictionary<string, (long Input, long Output, long CacheRead, long CacheCreation)>();

            foreach (var r in chatRecords)
            {
                allInput += r.InputTokens;
                allOutput += r.OutputTokens;
                allCacheRead += r.CacheReadTokens;
                allCacheCreation += r.CacheCreationTokens;

                // The test is inclusive, so a record exactly 24 hours old still counts in the
                // recent totals.
                if (r.Timestamp >= cutoff24h)
                {
                    h24Input += r.InputTokens;
                    h24Output += r.OutputTokens;
                    h24CacheRead += r.CacheReadTokens;
                    h24CacheCreation += r.CacheCreationTokens;
                }

                // Records without a model are pooled under the single key "Unknown".
                var modelKey = r.Model ?? "Unknown";
                // Tuples are values, so the new sum is written back rather than changed in place.
                // Example: two records for one model with 100 and 50 input tokens give one row
                // with 150.
                if (byModel.TryGetValue(modelKey, out var cur))
                    byModel[modelKey] = (cur.Input + r.InputTokens, cur.Output + r.OutputTokens,
                        cur.CacheRead + r.CacheReadTokens, cur.CacheCreation + r.CacheCreationTokens);
                else
                    byModel[modelKey] = (r.InputTokens, r.OutputTokens, r.CacheReadTokens, r.CacheCreationTokens);
            }

            return new TokenAggregation
            {
                Last24h = new TokenBlock(h24Input, h24Output, h24CacheRead, h24CacheCreation),
                AllTime = new TokenBlock(allInput, allOutput, allCacheRead, allCacheCreation),
                ByModel = byModel.Select(kv => new ModelTokenRow(kv.Key, new TokenBlock(
                    kv.Value.Input, kv.Value.Output, kv.Value.CacheRead, kv.Value.CacheCreation))).ToList(),
                TurnCount = chatRecords.Count
            };
        }

        /// <summary>
        /// Keeps features created by this chat that are neither Done nor Cancelled, in their input
        /// order. When nothing matches, the result is an empty list.
        /// </summary>
        public static System.Collections.Generic.List<BacklogFeature> FilterTeamTasks(
            System.Collections.Generic.IReadOnlyList<BacklogFeature> all, string chatId)
        {
            return all
                .Where(f =>
                    f.CreatedByChatId == chatId &&
                    f.Status != FeatureStatus.Done &&
                    f.Status != FeatureStatus.Cancelled)
                .ToList();
        }
    }
}
