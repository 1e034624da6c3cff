using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// The "Shared with me & my shares" panel's view model: load the caller's
/// own outgoing shares and incoming copies in one <see cref="LoadAsync"/>
/// call (two independent <see cref="ChatShareCloudClient"/> reads), expose
/// Revoke on each outgoing row, and expose Open on each incoming row.
/// </summary>
public class ShareManagementViewModel : ViewModelBase
{
    private readonly ChatShareCloudClient _client;
    // Callbacks supplied by the window. All nullable: with any of them
    // unset, Open skips that step, so this VM stays constructible without
    // the window's wiring.
    private readonly Func<string, System.Threading.CancellationToken, Task<bool>>? _pullChat;
    private readonly Func<string, Task<bool>>? _openChat;
    private readonly Func<int, string?>? _resolveLocalCopy;
    private readonly Action<int, string>? _recordLocalCopy;

    public ObservableCollection<OutgoingShareRow> Outgoing { get; } = new();
    public ObservableCollection<IncomingShareRow> Incoming { get; } = new();

    public ShareManagementViewModel(ChatShareCloudClient client)
        : this(client, null, null, null, null)
    {
    }

    public ShareManagementViewModel(
        ChatShareCloudClient client,
        Func<string, System.Threading.CancellationToken, Task<bool>>? pullChat,
        Func<string, Task<bool>>? openChat,
        Func<int, string?>? resolveLocalCopy,
        Action<int, string>? recordLocalCopy)
    {
        _client = client;
        _pullChat = pullChat;
        _openChat = openChat;
        _resolveLocalCopy = resolveLocalCopy;
        _recordLocalCopy = recordLocalCopy;
        RefreshCommand = new AsyncRelayCommand(
            _ => LoadAsync(),
            _ => !IsBusy);
    }

    private bool _isBusy;

    public AsyncRelayCommand RefreshCommand { get; }

    /// <summary>True while a list/revoke request is in flight.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
                RefreshCommand.RaiseCanExecuteChanged();
        }
    }

    private string _statusMessage = "";

    /// <summary>Success or error text shown on the panel.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            if (SetProperty(ref _statusMessage, value))
                OnPropertyChanged(nameof(HasStatus));
        }
    }

    public bool HasStatus => !string.IsNullOrEmpty(StatusMessage);

    private bool _isError;

    /// <summary>True when <see cref="StatusMessage"/> is an error worth styling as one.</summary>
    public bool IsError
    {
        get => _isError;
        private set => SetProperty(ref _isError, value);
    }

    /// <summary>
    /// Fetches the outgoing list and the incoming list concurrently (two
    /// independent calls, no ordering between them) and repopulates both
    /// collections. Either list failing is reported in
    /// <see cref="StatusMessage"/> but never blocks displaying the other.
    /// </summary>
    public async Task LoadAsync()
    {
        // One busy flag covers load, revoke and open, so none of them overlap.
        if (IsBusy)
            return;

        IsBusy = true;
        IsError = false;
        StatusMessage = "";
        try
        {
            // Both reads start at once. If either throws, WhenAll rethrows, neither collection is
            // repopulated, and the finally still clears IsBusy.
            Task<ShareListResult> outgoingTask = Task.Run(() => _client.ListOutgoingAsync());
            Task<ShareListResult> incomingTask = Task.Run(() => _client.ListIncomingAsync());
            await Task.WhenAll(outgoingTask, incomingTask);

            // Both tasks have completed after WhenAll, so .Result does not block here.
            ShareListResult outgoing = outgoingTask.Result;
            ShareListResult incoming = incomingTask.Result;

            // Cleared even when the read failed, so a failed list shows empty rather than stale
            // rows.
            Outgoing.Clear();
            if (outgoing.Ok)
            {
                foreach (ShareGrant grant in outgoing.Grants)
                    Outgoing.Add(new OutgoingShareRow(grant, RevokeAsync));
            }

            Incoming.Clear();
            if (incoming.Ok)
            {
                foreach (ShareGrant grant in incoming.Grants)
                    Incoming.Add(new IncomingShareRow(grant, OpenAsync, _openChat is not null));
            }

            var errors = new List<string>();
            if (!outgoing.Ok)
                errors.Add(outgoing.Reason ?? "Failed to load outgoing shares.");
            if (!incoming.Ok)
                errors.Add(incoming.Reason ?? "Failed to load incoming shares.");
            if (errors.Count > 0)
            {
                IsError = true;
                // Both failures can appear together, one per line.
                StatusMessage = string.Join("\n", errors);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>Revokes <paramref name="id"/>, then reloads both lists.</summary>
    private async Task RevokeAsync(int id)
    {
        if (IsBusy)
            return;

        IsBusy = true;
        IsError = false;
        StatusMessage = "";
        try
        {
            ShareActionResult result = await Task.Run(() => _client.RevokeAsync(id));
            if (!result.Ok)
            {
                IsError = true;
                StatusMessage = string.IsNullOrWhiteSpace(result.Reason) ? "Revoke failed." : result.Reason!;
                return;
            }
            // LoadAsync returns at once while busy, so the flag must drop first or the reload
            // would do nothing. The finally resets it again harmlessly.
            IsBusy = false;
            await LoadAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Opens a copy-mode incoming share. A grant that already carries a copied
    /// chat id is pulled from the cloud (when a pull callback is wired),
    /// recorded as this installation's local copy, then opened; otherwise the
    /// locally recorded copy is resolved via <see cref="_resolveLocalCopy"/>
    /// and opened.
    /// </summary>
    private async Task OpenAsync(ShareGrant grant)
    {
        if (IsBusy)
            return;
        if (grant.Mode != ShareMode.Copy)
            return; // defensive: the Open button is only shown for copy-mode rows

        IsBusy = true;
        IsError = false;
        StatusMessage = "";
        try
        {
            string? localChatId = grant.CopiedChatId;
            // No copied chat id on the grant: fall back to the copy this installation recorded,
            // resolved off the UI thread.
            if (string.IsNullOrEmpty(localChatId))
            {
                localChatId = _resolveLocalCopy is null ? null : await Task.Run(() => _resolveLocalCopy(grant.Id));
                if (string.IsNullOrEmpty(localChatId))
                {
                    // Nothing recorded locally is a neutral notice, not an error.
                    StatusMessage = "Already copied — open it from your chat list.";
                    return;
                }
            }
            else
            {
                if (_pullChat is not null)
                {
                    // The pull gets no cancellable token, so it runs to completion once started.
                    bool ok = await _pullChat(localChatId, System.Threading.CancellationToken.None);
                    if (!ok)
                    {
                        IsError = true;
                        StatusMessage = "Could not fetch the shared copy from the cloud.";
                        return;
                    }
                }
                // Recorded only after a successful pull, or straight away when no pull callback is
                // wired.
                _recordLocalCopy?.Invoke(grant.Id, localChatId);
            }

            // With no open callback, openFailed is false and Open ends with no status. A false
            // return shows a hint, not an error.
            bool openFailed = _openChat is not null && !await _openChat(localChatId);
            if (openFailed)
            {
                StatusMessage = "Open a project tab first, then Open the shared chat.";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }
}
