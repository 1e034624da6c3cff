using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;

namespace QuaraLia.ViewModels;

/// <summary>
/// The "Share chat" dialog's view model: capture a recipient email and a mode,
/// then hand off to <see cref="ChatShareCloudClient.CreateAsync"/>.
/// </summary>
public class ShareChatViewModel : ViewModelBase
{
    // Owner-facing explanation shown when an expertise digest blocks sharing.
    private const string BlockedExplanation =
        "This chat holds your owner-only expertise digest. Sharing would give the " +
        "recipient a copy of it, so sharing is disabled for this chat. To let " +
        "other people use this expertise without seeing it, use a guest link " +
        "(coming soon).";

    public string ChatTitle { get; }

    // True when this chat carries owner-only expertise: the dialog disables
    // sharing and shows the owner-facing explanation instead.
    public bool IsBlockedByExpertise => _isBlockedByExpertise;
    private readonly QuaraLia.Core.Services.ChatShareCloudClient _client;
    private readonly string _chatId;
    private readonly QuaraLia.Core.Services.ExpertiseDigestService _digests;
    private bool _isBlockedByExpertise;

    public ShareChatViewModel(
        QuaraLia.Core.Services.ChatShareCloudClient client,
        string chatId,
        string chatTitle,
        QuaraLia.Core.Services.ExpertiseDigestService digests)
    {
        _client = client;
        _chatId = chatId;
        _digests = digests;
        ChatTitle = string.IsNullOrWhiteSpace(chatTitle) ? "(untitled chat)" : chatTitle;
        // Computed once here; ShareAsync checks again at click time.
        _isBlockedByExpertise = QuaraLia.Core.Services.ExpertiseSharePolicy.BlocksShare(digests, chatId);
        if (_isBlockedByExpertise)
        {
            // Being blocked is a neutral notice, not an error style.
            IsError = false;
            StatusMessage = BlockedExplanation;
        }
        ShareCommand = new AsyncRelayCommand(
            _ => ShareAsync(),
            _ => CanShare);
    }

    private string _recipientEmail = "";

    /// <summary>The email address the share is for.</summary>
    public string RecipientEmail
    {
        get => _recipientEmail;
        set
        {
            if (SetProperty(ref _recipientEmail, value))
            {
                OnPropertyChanged(nameof(CanShare));
                ShareCommand.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Read is the default. Only IsCopyMode decides the mode: with neither flag set, the share goes
    /// out as Read.
    /// </summary>
    private bool _isReadMode = true;

    /// <summary>Mode: "read" (live link).</summary>
    public bool IsReadMode
    {
        get => _isReadMode;
        // Mode changes do not affect CanShare, so no command refresh is needed.
        set => SetProperty(ref _isReadMode, value);
    }

    private bool _isCopyMode;

    /// <summary>Mode: "copy" (one-time snapshot).</summary>
    public bool IsCopyMode
    {
        get => _isCopyMode;
        set => SetProperty(ref _isCopyMode, value);
    }

    private ShareMode SelectedMode => IsCopyMode ? ShareMode.Copy : ShareMode.Read;

    private bool _isBusy;

    /// <summary>True while a share request is in flight.</summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            if (SetProperty(ref _isBusy, value))
            {
                OnPropertyChanged(nameof(CanShare));
                ShareCommand.RaiseCanExecuteChanged();
            }
        }
    }

    private string _statusMessage = "";

    /// <summary>
    /// Success or error text shown on the dialog.
    /// </summary>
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

    /// <summary>
    /// True when <see cref="StatusMessage"/> is an error worth styling as one —
    /// only an actual share error sets this; a neutral outcome like
    /// "already shared" leaves it false.
    /// </summary>
    public bool IsError
    {
        get => _isError;
        private set => SetProperty(ref _isError, value);
    }

    /// <summary>
    /// True when the form is valid and idle: the recipient email is plausible,
    /// no request is already in flight, and this chat isn't blocked by its
    /// expertise digest (see <see cref="ExpertiseSharePolicy.BlocksShare"/>).
    /// </summary>
    public bool CanShare =>
        !_isBlockedByExpertise
        && !IsBusy
        && IsPlausibleEmail(RecipientEmail);

    public AsyncRelayCommand ShareCommand { get; }

    private async Task ShareAsync()
    {
        // Also guards a direct call that bypasses the command's CanExecute.
        if (!CanShare)
            return;

        // Re-check at click time, not just at construction: the chat's
        // expertise state can change while this dialog sits open.
        if (ExpertiseSharePolicy.BlocksShare(_digests, _chatId))
        {
            if (!_isBlockedByExpertise)
            {
                _isBlockedByExpertise = true;
                OnPropertyChanged(nameof(IsBlockedByExpertise));
                OnPropertyChanged(nameof(CanShare));
                ShareCommand.RaiseCanExecuteChanged();
            }
            IsError = false;
            StatusMessage = BlockedExplanation;
            return;
        }

        // Trimmed the same way IsPlausibleEmail trims, so the address sent is the one validated.
        string email = RecipientEmail.Trim();
        ShareMode mode = SelectedMode;

        IsBusy = true;
        IsError = false;
        StatusMessage = "";
        try
        {
            // The await keeps the UI context, so the property sets after it run on the UI thread.
            ShareCreateResult result = await Task.Run(() => _client.CreateAsync(_chatId, email, mode));
            if (result.Ok)
            {
                ShareGrant? grant = result.Grant;
                // A successful result whose grant is a pending copy with no copied chat id is
                // reported as a neutral "already shared", not as a new share.
                if (grant is not null
                    && grant.Status == ShareStatus.Pending
                    && grant.Mode == ShareMode.Copy
                    && grant.CopiedChatId is null)
                {
                    IsError = false;
                    StatusMessage = "Already shared with this recipient.";
                    return;
                }
                IsError = false;
                StatusMessage = $"Shared ({mode}) with {email}.";
            }
            else
            {
                IsError = true;
                StatusMessage = string.IsNullOrWhiteSpace(result.Reason)
                    ? "Share failed."
                    : result.Reason!;
            }
        }
        finally
        {
            // An exception from CreateAsync propagates to the command, but IsBusy is still reset.
            IsBusy = false;
        }
    }

    // Cheap client-side sanity check only — the server is the real
    // authority. Enough to keep the Share button disabled while the user is
    // still typing.
    private static bool IsPlausibleEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return false;
        email = email.Trim();
        if (email.Contains(' '))
            return false;

        int at = email.IndexOf('@');
        if (at <= 0 || at != email.LastIndexOf('@'))
            return false;

        string domain = email[(at + 1)..];
        if (domain.Length < 3 || !domain.Contains('.'))
            return false;
        if (domain.StartsWith('.') || domain.EndsWith('.'))
            return false;
        return true;
    }
}
