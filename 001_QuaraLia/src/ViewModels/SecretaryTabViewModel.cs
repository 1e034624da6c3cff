/*
 * Shows and controls the standing instruction for whichever chat the chat-id provider reports.
 * OnActivatedAsync reads that chat's record from the store on a worker thread and resolves its
 * conversation through the optional provider. ApplyState then swaps both in and raises change
 * notifications for every derived property. The pause and on/off commands write a flipped flag
 * through the store, then either show a refusal line or rerun OnActivatedAsync to reload. A
 * generation counter and repeated chat-id comparisons stop a slow read or write from applying
 * results to a chat that is no longer shown.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Infrastructure;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// The per-chat Secretary control surface. Reads the standing instruction for
/// the active chat from the <see cref="SecretaryStandingInstructionStore"/>,
/// shows its loop state and last pass, and lets pause and on/off be flipped.
/// Each flip and each read runs its store call on a worker thread.
///
/// The Secretary's conversation (transcript, busy state and composer) is
/// supplied per chat by the optional conversation provider; without one the
/// conversation is reported as unavailable.
/// </summary>
public sealed class SecretaryTabViewModel : ViewModelBase
{
    /// <summary>
    /// Shown through RefusalText whenever a store write returns false; ApplyRecord clears it again
    /// on the next applied reload.
    /// </summary>
    private const string RefusalMessage =
        "The Secretary couldn't apply that change — the standing instruction may no longer exist, or its store is temporarily unavailable.";

    /// <summary>
    /// Invoked fresh at every use rather than cached, so comparing its value before and after an
    /// await reveals whether the active chat changed in the meantime.
    /// </summary>
    private readonly Func<string?> _chatIdProvider;
    private readonly SecretaryStandingInstructionStore _store;
    /// <summary>
    /// Only read through SafeGlobalSwitch, which treats a throwing delegate as switched on.
    /// </summary>
    private readonly Func<bool> _globalSwitchEnabled;
    /// <summary>
    /// Injected clock used only by StatusLine's due check; it defaults to the system UTC clock.
    /// </summary>
    private readonly Func<DateTime> _utcNow;
    private readonly Func<string, ISecretaryConversation?>? _conversationProvider;

    /// <summary>
    /// Null means no instruction exists for the active chat, there is no active chat, or the last
    /// read failed; every record-derived property falls back to its empty or Off value then.
    /// </summary>
    private SecretaryStandingInstruction? _record;
    private ISecretaryConversation? _conversation;
    /// <summary>
    /// Incremented at the start of each OnActivatedAsync; a call whose captured value no longer
    /// matches after its await has been superseded and drops its result.
    /// </summary>
    private int _activationGeneration;
    /// <summary>
    /// Re-entry guards: a second click while the same kind of write is in flight returns
    /// immediately instead of issuing another flip.
    /// </summary>
    private bool _isFlippingPause;
    private bool _isFlippingOnOff;

    public SecretaryTabViewModel(
        Func<string?> chatIdProvider,
        SecretaryStandingInstructionStore store,
        Func<bool>? globalSwitchEnabled = null,
        Func<DateTime>? utcNow = null,
        Func<string, ISecretaryConversation?>? conversationProvider = null)
    {
        // A null provider behaves as "no active chat", which keeps CanControl false and makes
        // activation apply an empty state.
        _chatIdProvider = chatIdProvider ?? (static () => null);
        _store = store;
        // Without a switch delegate the global switch counts as on, so GlobalSwitchOff stays
        // false.
        _globalSwitchEnabled = globalSwitchEnabled ?? (static () => true);
        _utcNow = utcNow ?? (static () => DateTime.UtcNow);
        _conversationProvider = conversationProvider;

        // Each command discards the returned task; the async methods log failures of their awaited
        // work themselves.
        PauseResumeCommand = new RelayCommand(
            _ => _ = PauseResumeAsync(),
            _ => CanControl);
        OnOffCommand = new RelayCommand(
            _ => _ = OnOffAsync(),
            _ => CanControl);
        SendCommand = new RelayCommand(
            _ => _ = SendAsync(),
            _ => CanSend);
    }

    #region Conversation

    /// <summary>
    /// This Secretary's own conversation transcript, or null while no
    /// conversation is available for the active chat.
    /// </summary>
    public ObservableCollection<MessageViewModel>? Messages => _conversation?.Messages;

    public bool IsConversationAvailable => _conversation != null;

    public string ConversationUnavailableText => "Conversation unavailable.";

    /// <summary>True while a conversation Send is in flight — disables the
    /// composer and drives the in-progress indicator.</summary>
    public bool IsBusy => _conversation?.IsBusy ?? false;

    /// <summary>The tab's own header: names the Secretary by the worker that
    /// actually answers, including the fallback when no cognit is assigned.</summary>
    public string HeaderText
    {
        // The fallback flag is checked before the display name, so a conversation that fell back
        // shows the long notice even if it also reports a name; a null or empty name gives plain
        // "Secretary".
        get
        {
            var conversation = _conversation;
            if (conversation == null)
                return "Secretary";
            if (conversation.FellBackToClaude)
                return "Claude is answering as your Secretary: no cognit is assigned to the secretary role, so these replies run on your Claude account's budget.";
            string? name = conversation.ActingCognitDisplayName;
            if (!string.IsNullOrEmpty(name))
                return name + " - Secretary";
            return "Secretary";
        }
    }

    private string _composerText = "";

    /// <summary>Bound to the conversation composer's text (read-then-clear).</summary>
    public string ComposerText
    {
        get => _composerText;
        set
        {
            // SetProperty returns true only on a real change, so the Send button is re-evaluated
            // only then, including when SendAsync clears the text.
            if (SetProperty(ref _composerText, value))
                SendCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// Whitespace-only text such as "   " never enables Send, and a busy conversation disables it
    /// regardless of the text.
    /// </summary>
    public bool CanSend => _conversation != null && !_conversation.IsBusy && !string.IsNullOrWhiteSpace(_composerText);

    public RelayCommand SendCommand { get; }

    /// <summary>
    /// Reads and clears the composer, then hands the text to the active
    /// conversation.
    /// </summary>
    internal async Task SendAsync()
    {
        // Conversation and text are captured before any await, so a chat switch during the send
        // still delivers to the conversation that was active at click time.
        var conversation = _conversation;
        string text = _composerText;
        if (conversation == null || string.IsNullOrWhiteSpace(text))
            return;

        // The composer is cleared before the send is awaited, so a failed send does not restore
        // the text; the failure is only logged.
        ComposerText = "";
        try
        {
            await conversation.SendAsync(text).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SECRETARY_TAB", $"Send failed: {ex.Message}");
        }
    }

    #endregion

    public bool HasInstruction => (object?)_record != null;

    public string InstructionText => _record?.InstructionText ?? "";

    public string NoEditorHint => "To change this, ask the Secretary in the conversation.";

    public string EmptyStateText =>
        "The Secretary can run a standing instruction for this chat on a recurring schedule, acting on your behalf between visits. Start talking to the Secretary in the conversation to set one up.";

    /// <summary>
    /// A missing or disabled record maps to Off whatever Paused says; only enabled and unpaused
    /// gives Running. Example: Enabled=true, Paused=true gives Paused; Enabled=false, Paused=false
    /// gives Off.
    /// </summary>
    public SecretaryLoopState LoopState
    {
        get
        {
            if ((object?)_record != null)
            {
                if (_record.Enabled)
                {
                    if (!_record.Paused)
                        return SecretaryLoopState.Running;
                    return SecretaryLoopState.Paused;
                }
                return SecretaryLoopState.Off;
            }
            return SecretaryLoopState.Off;
        }
    }

    /// <summary>
    /// Requiring HasInstruction keeps these flags false when there is no record, even though
    /// LoopState reports Off then, so the empty state is not shown as a turned-off loop.
    /// </summary>
    public bool IsOff => HasInstruction && LoopState == SecretaryLoopState.Off;

    public bool IsPaused => HasInstruction && LoopState == SecretaryLoopState.Paused;

    public bool IsRunning => HasInstruction && LoopState == SecretaryLoopState.Running;

    public string PauseResumeLabel => IsPaused ? "Resume" : "Pause";

    /// <summary>
    /// With no record this reads "Turn on", but CanControl is false then, so the command is
    /// disabled.
    /// </summary>
    public string OnOffLabel => LoopState != SecretaryLoopState.Off ? "Turn off" : "Turn on";

    /// <summary>The last pass, its outcome and when the next pass is due.</summary>
    public string StatusLine
    {
        get
        {
            var record = _record;
            if ((object?)record == null)
                return "";
            if (record.LastPassAtUtc is not DateTime lastPass)
                return "No pass has run yet.";

            string last = lastPass.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            string outcome = MapOutcome(record.LastOutcome);
            // The next due time is the last pass plus IntervalMinutes, compared in UTC before
            // conversion for display. Example: last pass 09:00 UTC with a 30-minute interval is
            // due at 09:30; at 09:45 the line ends with " (due)".
            DateTime nextDue = lastPass.AddMinutes(record.IntervalMinutes);
            string next = nextDue.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            string due = _utcNow.Invoke() >= nextDue ? " (due)" : "";
            return $"Last pass {last}: {outcome}. Next pass due {next}{due}.";
        }
    }

    /// <summary>
    /// Uses ordinal comparisons; the two limit codes and "error" match by prefix, the rest exactly,
    /// and any other code is shown verbatim. Example: "skip:hard-limit:daily" gives the limits
    /// text, while "skip:busy2" is returned unchanged.
    /// </summary>
    private static string MapOutcome(string? outcome)
    {
        if (string.IsNullOrEmpty(outcome))
            return "no outcome recorded";
        if (outcome.StartsWith("skip:hard-limit", StringComparison.Ordinal)
            || outcome.StartsWith("skip:reserved-budget", StringComparison.Ordinal))
            return "skipped: Anthropic limits";
        if (string.Equals(outcome, "skip:nothing-happened", StringComparison.Ordinal))
            return "skipped: nothing changed";
        if (string.Equals(outcome, "acted", StringComparison.Ordinal))
            return "acted";
        if (string.Equals(outcome, "skip:busy", StringComparison.Ordinal))
            return "skipped: the chat was busy";
        if (string.Equals(outcome, "skip:marker-unknown", StringComparison.Ordinal))
            return "skipped: chat activity could not be read";
        if (outcome.StartsWith("error", StringComparison.Ordinal))
            return "error during the last pass";
        return outcome;
    }

    public bool GlobalSwitchOff => !SafeGlobalSwitch();

    /// <summary>
    /// A throwing delegate is logged and reported as on, so a failed read hides the switch-off
    /// warning rather than showing it.
    /// </summary>
    private bool SafeGlobalSwitch()
    {
        try
        {
            return _globalSwitchEnabled.Invoke();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SECRETARY_TAB", $"Global switch read failed: {ex.Message}");
            return true;
        }
    }

    public string GlobalSwitchOffMessage =>
        "The global Secretary switch is off, so this chat's standing instruction won't run even while it's enabled and unpaused. Turn the Secretary on in Settings to resume recurring passes.";

    private string _refusalText = "";

    /// <summary>The store's refusal — shown as its own honest line when a
    /// control flip is refused.</summary>
    public string RefusalText
    {
        get => _refusalText;
        private set
        {
            // HasRefusal is raised alongside so the refusal line's visibility follows the text.
            if (SetProperty(ref _refusalText, value))
                OnPropertyChanged(nameof(HasRefusal));
        }
    }

    public bool HasRefusal => !string.IsNullOrEmpty(_refusalText);

    /// <summary>
    /// Both control commands share this predicate; it ignores the in-flight flags, so duplicate
    /// clicks are stopped inside the methods instead.
    /// </summary>
    public bool CanControl => (object?)_store != null
                      && (object?)_record != null
                      && !string.IsNullOrEmpty(_chatIdProvider.Invoke());

    /// <summary>Pause ↔ resume: flips the record's paused flag.</summary>
    public RelayCommand PauseResumeCommand { get; }

    /// <summary>Turn on ↔ turn off: flips the record's enabled flag.</summary>
    public RelayCommand OnOffCommand { get; }

    internal async Task PauseResumeAsync()
    {
        if (_isFlippingPause)
            return;

        // Store, chat and record are snapshotted before the worker-thread write; chatId is passed
        // on so ApplyFlipResultAsync can detect a chat switch.
        var store = _store;
        string? chatId = _chatIdProvider.Invoke();
        var record = _record;
        if ((object?)store == null || string.IsNullOrEmpty(chatId)
            || (object?)record == null)
        {
            return;
        }

        _isFlippingPause = true;
        PauseResumeCommand.RaiseCanExecuteChanged();
        try
        {
            // The target is the opposite of the record currently shown, not a fresh read. Example:
            // a shown record with Paused=false leads to SetPaused(chatId, true).
            bool target = !record.Paused;
            // ConfigureAwait(true) resumes on the caller's context, so the refusal text and reload
            // notifications below are raised there.
            bool ok = await Task.Run(() => store.SetPaused(chatId, target))
                .ConfigureAwait(true);
            await ApplyFlipResultAsync(ok, chatId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SECRETARY_TAB", $"Pause flip failed: {ex.Message}");
        }
        finally
        {
            // Runs even when the write or the reload throws, so the guard cannot stay stuck on.
            _isFlippingPause = false;
            PauseResumeCommand.RaiseCanExecuteChanged();
        }
    }

    internal async Task OnOffAsync()
    {
        if (_isFlippingOnOff)
            return;

        var store = _store;
        string? chatId = _chatIdProvider.Invoke();
        var record = _record;
        if ((object?)store == null || string.IsNullOrEmpty(chatId)
            || (object?)record == null)
        {
            return;
        }

        _isFlippingOnOff = true;
        OnOffCommand.RaiseCanExecuteChanged();
        try
        {
            // Same flow as the pause flip, but on the Enabled flag; the result goes through the
            // same stale check and refusal handling.
            bool target = !record.Enabled;
            bool ok = await Task.Run(() => store.SetEnabled(chatId, target))
                .ConfigureAwait(true);
            await ApplyFlipResultAsync(ok, chatId).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SECRETARY_TAB", $"On/off flip failed: {ex.Message}");
        }
        finally
        {
            _isFlippingOnOff = false;
            OnOffCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task ApplyFlipResultAsync(bool ok, string? chatId)
    {
        // Stale guard (as in OnActivatedAsync): the active chat may have
        // changed while the flip ran off-thread — applying a result for a
        // chat that is no longer showing would flash stale state.
        if (!string.Equals(_chatIdProvider.Invoke(), chatId, StringComparison.Ordinal))
            return;

        if (!ok)
        {
            // The store refused or the write failed: an honest line, never a
            // silent no-op.
            RefusalText = RefusalMessage;
            return;
        }

        // Re-run the whole read surface.
        await OnActivatedAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// Entry point for callers that cannot await; the guarded wrapper logs any exception, so the
    /// discarded task does not fault unobserved.
    /// </summary>
    public void OnActivated()
    {
        _ = OnActivatedGuardedAsync();
    }

    private async Task OnActivatedGuardedAsync()
    {
        try
        {
            await OnActivatedAsync();
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SECRETARY_TAB", $"Activation failed: {ex.Message}");
        }
    }

    /// <summary>Reloads the record surface and the conversation for the
    /// currently active chat. The store read runs on a worker thread; every
    /// call draws a fresh generation, and only the last-begun call for a chat
    /// that is still active applies its result.</summary>
    public async Task OnActivatedAsync()
    {
        var store = _store;
        string? chatId = _chatIdProvider.Invoke();
        // Drawn before any await, so the latest call begun wins. Example: call A takes generation
        // 1, call B takes 2; if A's read finishes after B started, 1 != 2 and A returns without
        // applying.
        int generation = ++_activationGeneration;
        // The conversation is resolved synchronously up front and applied together with the
        // record, so transcript and record panel switch chats at the same moment.
        ISecretaryConversation? conversation = string.IsNullOrEmpty(chatId)
            ? null
            : _conversationProvider?.Invoke(chatId);

        // Nothing is awaited on this path, so the empty state is applied at once without stale
        // checks.
        if ((object?)store == null || string.IsNullOrEmpty(chatId))
        {
            ApplyState(null, conversation);
            return;
        }

        SecretaryStandingInstruction? record;
        try
        {
            record = await Task.Run(() => store.Get(chatId)).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Log("SECRETARY_TAB", $"Record read failed: {ex.Message}");
            // A failed read still clears the panel, but only for the current generation and chat,
            // so an old failure cannot wipe a newer result.
            if (generation != _activationGeneration)
                return;
            if (!string.Equals(_chatIdProvider.Invoke(), chatId, StringComparison.Ordinal))
                return;
            ApplyState(null, conversation);
            return;
        }

        if (generation != _activationGeneration)
            return;
        // Both checks are needed: the generation catches a newer activation, and the chat-id
        // comparison catches a chat switch for which no new activation has begun yet.
        if (!string.Equals(_chatIdProvider.Invoke(), chatId, StringComparison.Ordinal))
            return;
        ApplyState(record, conversation);
    }

    private void ApplyState(SecretaryStandingInstruction? record, ISecretaryConversation? conversation)
    {
        SetConversation(conversation);
        ApplyRecord(record);
    }

    private void SetConversation(ISecretaryConversation? conversation)
    {
        // Reloading with the same instance skips resubscribing and the notifications below.
        if (ReferenceEquals(_conversation, conversation))
            return;

        // Unsubscribing from the old conversation first keeps its busy or name changes from
        // reaching this tab after a chat switch.
        if (_conversation != null)
            _conversation.PropertyChanged -= OnConversationPropertyChanged;
        _conversation = conversation;
        if (_conversation != null)
            _conversation.PropertyChanged += OnConversationPropertyChanged;

        OnPropertyChanged(nameof(Messages));
        OnPropertyChanged(nameof(IsConversationAvailable));
        OnPropertyChanged(nameof(HeaderText));
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(CanSend));
        SendCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Any property change on the conversation re-raises busy, header and send state, whichever
    /// property it was.
    /// </summary>
    private void OnConversationPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        OnPropertyChanged(nameof(IsBusy));
        OnPropertyChanged(nameof(HeaderText));
        OnPropertyChanged(nameof(CanSend));
        SendCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Every applied record also clears the refusal line, so a refusal lasts only until the next
    /// reload or chat switch.
    /// </summary>
    private void ApplyRecord(SecretaryStandingInstruction? record)
    {
        _record = record;
        RefusalText = "";
        RaiseStateChanged();
    }

    private void RaiseStateChanged()
    {
        OnPropertyChanged(nameof(HasInstruction));
        OnPropertyChanged(nameof(InstructionText));
        OnPropertyChanged(nameof(LoopState));
        OnPropertyChanged(nameof(IsOff));
        OnPropertyChanged(nameof(IsPaused));
        OnPropertyChanged(nameof(IsRunning));
        OnPropertyChanged(nameof(PauseResumeLabel));
        OnPropertyChanged(nameof(OnOffLabel));
        OnPropertyChanged(nameof(StatusLine));
        // In this class GlobalSwitchOff is raised only here, so its warning refreshes when the
        // record state is reapplied.
        OnPropertyChanged(nameof(GlobalSwitchOff));
        OnPropertyChanged(nameof(CanControl));
        PauseResumeCommand.RaiseCanExecuteChanged();
        OnOffCommand.RaiseCanExecuteChanged();
    }
}
