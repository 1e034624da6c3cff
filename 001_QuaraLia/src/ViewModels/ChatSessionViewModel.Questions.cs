using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Infrastructure;
using QuaraLia.Models;

namespace QuaraLia.ViewModels;

/// <summary>
/// The chat's action bar for a turn that waits on the user: a permission request is allowed or
/// denied; an AskUserQuestion shows its question card (one option per label, one or several chosen
/// per question) and is answered with the chosen labels. An answer given while the usage limit holds
/// waits in the held-answer latch until the limit clears or the user sends it now.
/// </summary>
public partial class ChatSessionViewModel
{
    private readonly HeldAnswerLatch _heldAnswer = new();
    private QuestionGroupDisplayModel? _pendingQuestion;
    private string _pendingQuestionsJson = "[]";
    private string? _pendingControlToolName;
    private MessageViewModel? _questionReply;
    private RelayCommand? _allowControlRequestCommand;
    private RelayCommand? _denyControlRequestCommand;
    private RelayCommand? _submitAnswerCommand;

    /// <summary>The tool whose request waits for an answer.</summary>
    public string? PendingControlToolName
    {
        get => _pendingControlToolName;
        private set => SetProperty(ref _pendingControlToolName, value);
    }

    /// <summary>The question card of a pending AskUserQuestion; null when none waits.</summary>
    public QuestionGroupDisplayModel? PendingQuestion
    {
        get => _pendingQuestion;
        private set
        {
            if (!SetProperty(ref _pendingQuestion, value)) return;
            OnPropertyChanged(nameof(HasPendingQuestion));
            OnPropertyChanged(nameof(HasPendingPermission));
        }
    }

    public bool HasPendingQuestion => _pendingQuestion != null;

    /// <summary>A permission to allow or deny (a pending request that is not a question).</summary>
    public bool HasPendingPermission => HasPendingControlRequest && _pendingQuestion == null;

    public RelayCommand AllowControlRequestCommand => _allowControlRequestCommand ??= new RelayCommand(() => RespondToControlRequest(true));
    public RelayCommand DenyControlRequestCommand => _denyControlRequestCommand ??= new RelayCommand(() => RespondToControlRequest(false));
    public RelayCommand SubmitAnswerCommand => _submitAnswerCommand ??= new RelayCommand(SubmitAnswer);

    /// <summary>Builds the question card from the tool's input (<c>questions</c>: question, options, multiSelect).</summary>
    private void ShowQuestionCard(JsonElement input)
    {
        var questions = input.ValueKind == JsonValueKind.Object && input.TryGetProperty("questions", out var q)
            && q.ValueKind == JsonValueKind.Array ? q : JsonDocument.Parse("[]").RootElement;
        _pendingQuestionsJson = questions.GetRawText();
        var cards = new List<QuestionDisplayModel>();
        foreach (var question in questions.EnumerateArray())
        {
            var card = new QuestionDisplayModel { Question = HeadlessWireHelpers.Str(question, "question") };
            bool multiSelect = question.ValueKind == JsonValueKind.Object
                && question.TryGetProperty("multiSelect", out var m) && m.ValueKind == JsonValueKind.True;
            if (question.ValueKind == JsonValueKind.Object && question.TryGetProperty("options", out var options) && options.ValueKind == JsonValueKind.Array)
                foreach (var o in options.EnumerateArray())
                {
                    var option = new QuestionOptionViewModel(HeadlessWireHelpers.Str(o, "label"), HeadlessWireHelpers.Str(o, "description"));
                    // One choice per question unless it allows several.
                    option.SelectCommand = new RelayCommand(() =>
                    {
                        if (!multiSelect) foreach (var other in card.Options.Where(x => x != option)) other.IsSelected = false;
                        option.IsSelected = !option.IsSelected;
                    });
                    card.Options.Add(option);
                }
            cards.Add(card);
        }
        PendingQuestion = new QuestionGroupDisplayModel
        {
            Questions = cards,
            SendHeldAnswerNowCommand = new RelayCommand(() => ReleaseHeldAnswer(force: true)),
        };
        // The reply carries the question until it is answered (a machine turn holding it waits for the user).
        _questionReply = _assembler.Current;
        if (_questionReply != null) _questionReply.HasQuestionGroup = true;
    }

    /// <summary>Answers the question card with the chosen labels (held while the usage limit holds).</summary>
    private void SubmitAnswer()
    {
        if (_pendingQuestion is not { CanSubmit: true } card || _pendingControlRequestId == null) return;
        _heldAnswer.SetAnswer(_pendingControlRequestId, _pendingControlToolUseId ?? "", _pendingQuestionsJson,
            card.Questions.Select(q => (q.Question, (IReadOnlyList<string>)q.Options.Where(o => o.IsSelected).Select(o => o.Label).ToList())).ToList());
        _heldAnswer.Arm();
        card.IsAnswered = true;
        if (ReleaseHeldAnswer(force: false)) return;
        card.IsHeldForLimit = true;
        card.HoldStatusText = "The answer waits until the usage limit resets.";
    }

    /// <summary>Sends the held answer to the CLI, unless the limit still holds and it is not forced.</summary>
    private bool ReleaseHeldAnswer(bool force) => _heldAnswer.TryRelease(force, () => Services.Usage.IsRateLimited, () =>
    {
        CliService.SendControlResponse(_heldAnswer.RequestId!, "allow", _heldAnswer.UpdatedInputJson, _heldAnswer.ToolUseId);
        AppendSystemNotification(string.Join("\n", _heldAnswer.DisplayLines));
        _heldAnswer.Disarm();
        ClearPendingControlRequest();
    });

    /// <summary>The usage limit cleared: a held answer goes out and a review parked on the limit goes on.</summary>
    private void OnRateLimitChanged(bool limited)
    {
        if (limited) return;
        RunOnUI(() =>
        {
            ReleaseHeldAnswer(force: false);
            if (_activeReview is { IsGatePaused: true, IsUserPaused: false, IsDisposed: false } review) RunReviewRound(review);
        });
    }
}
