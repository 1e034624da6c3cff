/*
 * Manages one chat's guest links in a modal. LoadAsync fetches the list through the cloud client
 * on a background task and rebuilds Links as GuestLinkRow objects, each handed this view-model's
 * RegenerateAsync and RevokeAsync as callbacks. Create, regenerate and revoke share one IsBusy
 * gate and one status line. After a successful action they clear IsBusy, reload the list, and only
 * then show any returned link, because LoadAsync resets the status text. With no client, every
 * entry point stops early and the signed-out message is shown instead.
 */
using System.Collections.ObjectModel;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// View-model for the per-chat guest link (invited gate) manager modal (B6).
/// Lists Live Links, creates a new link (showing the "link" only once — the raw token is never
/// persisted, so closing/reopening the modal cannot resurface it), and regenerates / revokes
/// each listed link with a confirmation prompt. All HTTP runs on a background task and every
/// call degrades gracefully when the cloud is unreachable or the user is signed out.
/// </summary>
public class GuestLinksViewModel : ViewModelBase
{
    /// <summary>
    /// Null means signed out; every action checks this and returns without calling the cloud.
    /// </summary>
    private readonly GuestLinkCloudClient? _client;
    private readonly string _chatId;
    /// <summary>
    /// Optional prompt asked before regenerate or revoke; when absent, Confirm returns true and the
    /// action goes ahead without asking.
    /// </summary>
    private readonly Func<GuestLinkConfirm, bool>? _confirm;

    // ---- State ----

    private int _expiresInDays = 7;
    /// <summary>
    /// Together with the 7-day expiry above, these are the defaults for a new link; both values
    /// must stay above zero for CanCreate to be true.
    /// </summary>
    private int _dailyMessageCap = 50;
    private bool _isBusy;
    private string _statusMessage = "";
    private string _createdUrl = "";
    private bool _isError;
    /// <summary>
    /// Set together with CreatedUrl by ShowCreatedUrl and reset together by ClearCreatedUrl.
    /// </summary>
    private bool _createdTokenShown;

    public const string SignedOutExplanation =
        "You are signed out. Sign in to create and manage guest links for this chat.";

    /// <summary>Notice shown beside a newly created link — the raw token is only ever shown once.</summary>
    public const string CreatedUrlNotice =
        "This guest link is shown only once and will not be shown again — copy it now.";

    public GuestLinksViewModel(GuestLinkCloudClient? client, string chatId, string chatTitle,
        Func<GuestLinkConfirm, bool>? confirm = null)
    {
        _client = client;
        _chatId = chatId;
        _confirm = confirm;
        ChatTitle = string.IsNullOrWhiteSpace(chatTitle) ? "(untitled chat)" : chatTitle;
        // Refresh is enabled only while signed in and idle; Create also needs a positive expiry
        // and cap, so entering 0 in either field disables it.
        RefreshCommand = new AsyncRelayCommand(_ => LoadAsync(), _ => CanUseCloud);
        CreateCommand = new AsyncRelayCommand(_ => CreateAsync(), _ => CanCreate);
        // Shows the signed-out message up front so the modal explains itself before any command
        // runs.
        if (_client is null)
        {
            IsError = false;
            StatusMessage = SignedOutExplanation;
        }
    }

    // ---- Presentation ----

    public ObservableCollection<GuestLinkRow> Links { get; } = new();

    public string ChatTitle { get; }

    public AsyncRelayCommand RefreshCommand { get; }

    public AsyncRelayCommand CreateCommand { get; }

    private bool CanUseCloud => _client is not null && !IsBusy;

    public bool CanCreate => CanUseCloud && ExpiresInDays > 0 && DailyMessageCap > 0;

    /// <summary>Expiry, in days, applied when creating a link.</summary>
    public int ExpiresInDays
    {
        get => _expiresInDays;
        set
        {
            // On a real change, CanCreate and the command's CanExecute are raised again so the
            // Create button follows the input, e.g. setting 0 days disables it.
            if (SetProperty(ref _expiresInDays, value))
            {
                OnPropertyChanged(nameof(CanCreate));
                CreateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>Daily message cap applied when creating a link.</summary>
    public int DailyMessageCap
    {
        get => _dailyMessageCap;
        set
        {
            if (SetProperty(ref _dailyMessageCap, value))
            {
                OnPropertyChanged(nameof(CanCreate));
                CreateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            // IsBusy feeds CanUseCloud, so both commands are re-queried whenever it flips.
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanCreate));
                RefreshCommand.RaiseCanExecuteChanged();
                CreateCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatus));
        }
    }

    /// <summary>True when a status line should be shown (e.g. sign-out message, error, or result).</summary>
    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    public bool IsError
    {
        get => _isError;
        private set => SetProperty(ref _isError, value);
    }

    /// <summary>The just-created link, shown exactly once. Never persisted client-side.</summary>
    public string CreatedUrl
    {
        get => _createdUrl;
        private set
        {
            if (SetProperty(ref _createdUrl, value))
                OnPropertyChanged(nameof(HasCreatedUrl));
        }
    }

    public bool HasCreatedUrl => !string.IsNullOrEmpty(CreatedUrl);

    public bool CreatedTokenShown
    {
        get => _createdTokenShown;
        private set => SetProperty(ref _createdTokenShown, value);
    }

    // ---- Loading ----

    /// <summary>Loads the chat's Live Links. Safe to call repeatedly (used first and after any action).</summary>
    public async Task LoadAsync()
    {
        if (_client is null)
        {
            IsError = false;
            StatusMessage = SignedOutExplanation;
            return;
        }
        // Skips while another operation holds IsBusy; callers that reload after an action must
        // clear IsBusy first or this returns without loading.
        if (IsBusy) return;
        IsBusy = true;
        IsError = false;
        StatusMessage = "";
        try
        {
            var result = await Task.Run(() => _client.ListAsync(_chatId));
            // The list is cleared even when the call fails, so a failed reload leaves an empty
            // list beside the error text rather than stale rows.
            Links.Clear();
            if (result.Ok)
            {
                // Rows are rebuilt from scratch on each load, so a row's Active/Revoked state only
                // changes by reloading.
                foreach (var info in result.Links)
                    Links.Add(new GuestLinkRow(info, RegenerateAsync, RevokeAsync));
            }
            else
            {
                IsError = true;
                StatusMessage = string.IsNullOrWhiteSpace(result.Reason)
                    ? "Failed to load guest links." : result.Reason;
            }
        }
        catch (Exception ex)
        {
            IsError = true;
            StatusMessage = "Failed to load guest links: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    // ---- Actions ----

    private async Task CreateAsync()
    {
        if (!CanCreate || _client is null) return;
        // The inputs are copied before the background call so edits made while it runs do not
        // change the request.
        int days = ExpiresInDays;
        int cap = DailyMessageCap;
        IsBusy = true;
        IsError = false;
        StatusMessage = "";
        try
        {
            var result = await Task.Run(() => _client.CreateAsync(_chatId, ChatTitle, days, cap));
            if (result.Ok && !string.IsNullOrEmpty(result.Url))
            {
                // Cleared here because LoadAsync returns early while busy; the finally block
                // resets it again in any case.
                IsBusy = false;
                await RefreshAfterAction();
                // Shown after the reload on purpose: LoadAsync empties StatusMessage, which would
                // otherwise wipe the one-time notice.
                ShowCreatedUrl(result.Url!);
            }
            else
            {
                IsError = true;
                StatusMessage = string.IsNullOrWhiteSpace(result.Reason)
                    ? "Could not create the guest link." : result.Reason;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RegenerateAsync(int id)
    {
        if (_client is null || IsBusy) return;
        // A declined prompt returns before IsBusy or the status text change.
        if (!Confirm(GuestLinkConfirm.Regenerate)) return;
        IsBusy = true;
        IsError = false;
        StatusMessage = "";
        try
        {
            var result = await Task.Run(() => _client.RegenerateAsync(id));
            if (result.Ok && !string.IsNullOrEmpty(result.Url))
            {
                IsBusy = false;
                await RefreshAfterAction();
                // Regenerate returns a fresh link, shown once in the same way as a newly created
                // one.
                ShowCreatedUrl(result.Url!);
            }
            else
            {
                IsError = true;
                StatusMessage = string.IsNullOrWhiteSpace(result.Reason)
                    ? "Could not regenerate the guest link." : result.Reason;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task RevokeAsync(int id)
    {
        if (_client is null || IsBusy) return;
        if (!Confirm(GuestLinkConfirm.Revoke)) return;
        IsBusy = true;
        IsError = false;
        StatusMessage = "";
        try
        {
            var result = await Task.Run(() => _client.RevokeAsync(id));
            if (result.Ok)
            {
                IsBusy = false;
                // Any link still on screen is hidden after a revoke, whichever row was revoked.
                ClearCreatedUrl();
                await RefreshAfterAction();
            }
            else
            {
                IsError = true;
                StatusMessage = string.IsNullOrWhiteSpace(result.Reason)
                    ? "Could not revoke the guest link." : result.Reason;
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    private void ClearCreatedUrl()
    {
        CreatedUrl = "";
        CreatedTokenShown = false;
    }

    private void ShowCreatedUrl(string url)
    {
        CreatedUrl = url;
        CreatedTokenShown = true;
        IsError = false;
        StatusMessage = CreatedUrlNotice;
    }

    private async Task RefreshAfterAction()
    {
        await LoadAsync();
    }

    /// <summary>
    /// With no prompt supplied, the null result coalesces to true and the action proceeds.
    /// </summary>
    private bool Confirm(GuestLinkConfirm action) => _confirm?.Invoke(action) ?? true;
}

/// <summary>One Live Link row, with its own status text and Regenerate / Revoke commands.</summary>
public sealed class GuestLinkRow : ViewModelBase
{
    private readonly Func<int, Task> _regenerate;
    private readonly Func<int, Task> _revoke;

    public GuestLinkRow(GuestLinkInfo info, Func<int, Task> regenerate, Func<int, Task> revoke)
    {
        Info = info;
        _regenerate = regenerate;
        _revoke = revoke;
        // Both commands pass this row's Info.Id to the parent's handler, and are enabled only
        // while the link has no RevokedAt.
        RegenerateCommand = new AsyncRelayCommand(_ => _regenerate(Info.Id), _ => IsActive);
        RevokeCommand = new AsyncRelayCommand(_ => _revoke(Info.Id), _ => IsActive);
    }

    public GuestLinkInfo Info { get; }

    public bool IsActive => Info.RevokedAt is null;

    public string StatusText => IsActive ? "Active" : "Revoked";

    public string ExpiresAtText => GuestLinkRowFormat.At(Info.ExpiresAt);

    public string CreatedAtText => GuestLinkRowFormat.At(Info.CreatedAt);

    public string DailyCapText => Info.DailyMessageCap.ToString();

    public string PendingCountText => Info.PendingCount.ToString();

    public System.Windows.Input.ICommand RegenerateCommand { get; }

    public System.Windows.Input.ICommand RevokeCommand { get; }
}

/// <summary>Formats an optional UTC timestamp for display in local time (shared by the modal rows).</summary>
internal static class GuestLinkRowFormat
{
    /// <summary>
    /// Null becomes "—"; otherwise the value is converted to local time (a value of Kind
    /// Unspecified is treated as UTC) and formatted with the current culture's short date and time
    /// pattern "g".
    /// </summary>
    public static string At(DateTime? value) =>
        value?.ToLocalTime().ToString("g") ?? "—";
}
