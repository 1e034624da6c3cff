using System.IO;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Services;

namespace QuaraLia.ViewModels;

/// <summary>
/// The reviewer and tester loops (UseReviewer, UseTester). A turn that changed files is reviewed
/// by a reviewer session (ReviewService) in the files' repository (ReviewDirectoryResolver); a
/// verdict asking for changes starts a fix sub-chat (SubChatService.StartReviewFix) and, when it
/// ends, the next round, up to the round limit. An approved review goes on to the tester. Each
/// runs on a sub-chat item of this chat, whose controls steer the loop; a round starts only when
/// its gate (ReviewGateClassifier) lets it.
/// </summary>
public partial class ChatSessionViewModel
{
    /// <summary>Review rounds before the loop stops with the findings still open (as the team's worker).</summary>
    private const int DefaultReviewRounds = 3;
    private readonly HashSet<string> _turnChangedFiles = new(StringComparer.OrdinalIgnoreCase);
    private ActiveReview? _activeReview;
    private ActiveTest? _activeTest;
    private int _reviewCount;

    /// <summary>The latest review for the commit window: whether it has results, the rounds run and the round limit.</summary>
    public (bool StatusKnown, int Reviewed, int Total) ReviewStatus => _activeReview is { } r
        ? (r.CompletedReviewerRuns > 0, r.CompletedReviewerRuns, MaxRounds(r))
        : (false, 0, 0);

    private static int MaxRounds(ActiveReview review) => review.MaxRoundsOverride ?? DefaultReviewRounds;

    /// <summary>Starts the review of the files the finished turn changed, when the reviewer is on and no review runs.</summary>
    private void StartReviewIfDue()
    {
        if (!UseReviewer || _turnChangedFiles.Count == 0 || _activeReview is { ReviewCycleCompleted: false }) return;
        _activeReview?.Dispose();
        var changed = _turnChangedFiles.ToList();
        var roots = changed.Select(f => GitAggregate.FindGitRoot(Path.GetDirectoryName(f) ?? "")).ToList();
        var item = new SubChatItemViewModel("Code review", SubChatItemType.Review)
        {
            ReviewMessages = new(),
            ParentChatId = _currentChatId,
        };
        var review = _activeReview = new ActiveReview
        {
            Id = ++_reviewCount,
            TaskStartIndex = Messages.Count,
            ChangedFilesSnapshot = changed,
            SubChatItem = item,
            ReviewDirectory = ReviewDirectoryResolver.ResolveReviewDirectory(
                roots.Where(r => r != null).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                roots.Count(r => r == null), _workingDirectory, GitAggregate.FindGitRoot),
        };
        item.CancelRequested += () => EndReview(review, "Code review cancelled.", SubChatItemStatus.Interrupted);
        item.SoftStopRequested += () => { review.SoftStopArmed = true; item.MarkReviewFinishing(); };
        item.PauseRequested += () => { review.IsUserPaused = true; item.MarkReviewPaused(true); };
        item.ResumeRequested += () =>
        {
            review.IsUserPaused = false;
            item.MarkReviewPaused(false);
            if (review.IsGatePaused) RunReviewRound(review);
        };
        item.ForceResumeRequested += () => { if (review.IsGatePaused) RunReviewRound(review, force: true); };
        item.ForceCloseRequested += () => { if (review.IsGatePaused) EndReview(review, "Code review closed while it waited.", SubChatItemStatus.Interrupted); };
        item.ReviewRoundsAdjustRequested += delta =>
        {
            review.MaxRoundsOverride = Math.Max(review.CompletedReviewerRuns + 1, MaxRounds(review) + delta);
            item.SetReviewRound(item.ReviewRound, MaxRounds(review));
        };
        review.EscalationResponseHandler = answer =>
        {
            review.FixSession?.SendMessage(answer);
            item.ClearEscalation();
        };
        item.EscalationResponseRequested += review.EscalationResponseHandler;
        AddDelegatedSubChatItem(item);
        RunReviewRound(review);
    }

    /// <summary>Runs one reviewer round and acts on its verdict; a round its gate holds back waits on the item.</summary>
    private async void RunReviewRound(ActiveReview review, bool force = false)
    {
        var item = review.SubChatItem!;
        var gate = ReviewGateClassifier.Classify(review.IsUserPaused, !force && Services.Usage.IsRateLimited, Services.Usage.RateLimitedUntilUtc);
        review.IsGatePaused = gate.ShouldWait;
        review.GatePauseReason = gate.Reason;
        item.MarkReviewGateParked(gate.ShouldWait);
        if (gate.ShouldWait)
        {
            if (review.LastPauseNoticeShown != gate.Reason) AppendSystemNotification(review.LastPauseNoticeShown = gate.Reason);
            return;
        }
        item.SetReviewRound(review.CompletedReviewerRuns + 1, MaxRounds(review));
        var directory = review.ReviewDirectory ?? _workingDirectory;
        var diff = await Services.Git.RunGitAsync("diff HEAD", directory) ?? "";
        if (review.IsDisposed) return;
        // The reviewer reads and judges; it writes nothing.
        var backend = InProcessCliBackendFactory.Create(directory, CliService.ClaudeExePath, null, true, AuditToolPolicy.ReportOnlyWriteDenyList, ReviewService.SystemPrompt);
        var reviewer = review.ReviewService = new ReviewService(backend);
        var message = review.CurrentReviewerMessage = new MessageViewModel(MessageRole.Assistant, "") { AuthorName = "Reviewer" };
        item.ReviewMessages!.Add(message);
        reviewer.OnTextDelta += t => RunOnUI(() => message.AppendText(t));
        var cts = review.ReviewRetryCts = new CancellationTokenSource();
        var (text, error, interrupted) = await reviewer.ReviewAsync(BuildReviewPrompt(review, diff), cts.Token);
        try { backend.Dispose(); } catch (Exception ex) { DiagnosticLogger.Log("REVIEW", ex.Message); }
        if (review.IsDisposed) return;
        review.CompletedReviewerRuns++;
        review.CurrentReviewerMessage = null;
        if (error != null || interrupted)
        {
            EndReview(review, "Code review failed: " + (error ?? "the reviewer stopped."), SubChatItemStatus.Failed);
            return;
        }
        var (approved, feedback) = ReviewService.ParseVerdict(text);
        review.LastReviewFindings = feedback;
        if (approved)
        {
            EndReview(review, "Code review approved the changes.", SubChatItemStatus.Completed);
            if (UseTester) StartTest(review.ChangedFilesSnapshot);
        }
        else if (review.SoftStopArmed || review.CompletedReviewerRuns >= MaxRounds(review) || Services.SubChat == null)
            EndReview(review, $"Code review ended after {review.CompletedReviewerRuns} round(s) with findings open:\n{feedback}", SubChatItemStatus.Completed);
        else
            StartReviewFix(review, feedback);
    }

    private string BuildReviewPrompt(ActiveReview review, string diff)
    {
        var request = Messages.Take(review.TaskStartIndex).LastOrDefault(m => m.IsUser)?.Text ?? "";
        return $"The user asked:\n{ReviewService.Clip(request, 4000)}\n\nChanged files:\n{string.Join("\n", review.ChangedFilesSnapshot)}\n\n"
            + (review.LastReviewFindings is { Length: > 0 } last ? $"Your previous review asked for:\n{last}\n\n" : "")
            + $"The change (git diff):\n{ReviewService.Clip(diff, 60000)}";
    }

    /// <summary>Hands the findings to a fix sub-chat; when its turn ends, the next round reviews the result.</summary>
    private void StartReviewFix(ActiveReview review, string feedback)
    {
        var item = review.SubChatItem!;
        Services.SubChat!.Configure(CliService.ClaudeExePath, review.ReviewDirectory ?? _workingDirectory);
        review.IsReviewFixInProgress = true;
        var fix = review.FixSession = Services.SubChat.StartReviewFix(
            $"A code review of the recent changes asks for these fixes:\n\n{feedback}\n\nChanged files:\n{string.Join("\n", review.ChangedFilesSnapshot)}\n"
            + SubChatService.ReviewFeedbackGuardInstruction, _currentChatId, $"Review fix {review.CompletedReviewerRuns}");
        Action<string> onTool = name => { if (AuditToolPolicy.ReportOnlyWriteDenyList.Contains(name)) review.IncrementFileWriteCount(); };
        Action<string> onEscalation = question => RunOnUI(() => { item.EscalationMessage = question; item.NeedsEscalation = true; });
        Action<string> onError = error => RunOnUI(() => EndReview(review, "The review fix failed: " + error, SubChatItemStatus.Failed));
        Action onCompleted = () => RunOnUI(() =>
        {
            // An escalated fix goes on once the user answers it.
            if (fix.HasEscalated || review.IsDisposed) return;
            review.CleanupFixSubscriptions();
            review.FixSession = null;
            review.IsReviewFixInProgress = false;
            fix.Dispose();
            RunReviewRound(review);
        });
        fix.OnToolUseStarted += onTool;
        fix.OnEscalation += onEscalation;
        fix.OnError += onError;
        fix.OnCompleted += onCompleted;
        review.FixCleanup = () =>
        {
            fix.OnToolUseStarted -= onTool;
            fix.OnEscalation -= onEscalation;
            fix.OnError -= onError;
            fix.OnCompleted -= onCompleted;
        };
    }

    /// <summary>Ends the review; the review tab's notice fires only once it wrote files or produced hand-off instructions.</summary>
    private void EndReview(ActiveReview review, string outcome, SubChatItemStatus status)
    {
        if (review.IsDisposed) return;
        var item = review.SubChatItem!;
        review.IsCancelled = status == SubChatItemStatus.Interrupted;
        review.ReviewCycleCompleted = true;
        EndItem(item, outcome, status);
        var writes = review.FileWriteToolUseCount;
        review.Dispose();
        AppendSystemNotification(outcome);
        if (ReviewCompletionGate.ShouldNotify(writes, item.HandoffInstructions ?? "")) Services.Notification?.NotifyIfInactive();
    }

    /// <summary>Ends the sub-chat item with the outcome: completed, failed, or interrupted for any other status.</summary>
    private static void EndItem(SubChatItemViewModel item, string outcome, SubChatItemStatus status)
    {
        if (status == SubChatItemStatus.Completed) item.Complete(outcome);
        else if (status == SubChatItemStatus.Failed) item.Fail(outcome);
        else item.Interrupt(outcome);
    }

    /// <summary>Runs the tester (QaTesterService) over the approved change on a sub-chat item of its own.</summary>
    private void StartTest(List<string> changedFiles)
    {
        _activeTest?.Dispose();
        var item = new SubChatItemViewModel("Tester", SubChatItemType.Test)
        {
            ReviewMessages = new(),
            ParentChatId = _currentChatId,
        };
        var tester = new QaTesterService();
        var test = _activeTest = new ActiveTest { TesterService = tester, SubChatItem = item, ChangedFilesSnapshot = changedFiles };
        var message = test.CurrentTesterMessage = new MessageViewModel(MessageRole.Assistant, "") { AuthorName = "Tester" };
        item.ReviewMessages.Add(message);
        void End(string outcome, SubChatItemStatus status)
        {
            if (test.IsDisposed) return;
            EndItem(item, outcome, status);
            test.Dispose();
            AppendSystemNotification(outcome);
        }
        tester.OnTextDelta += t => RunOnUI(() => message.AppendText(t));
        tester.OnTestCompleted += (text, verdict) => RunOnUI(() => End(verdict == TestVerdict.Pass
            ? "The tester passed the changes." : "The tester found problems:\n" + ReviewService.Clip(text, 4000), SubChatItemStatus.Completed));
        tester.OnError += e => RunOnUI(() => End("The tester failed: " + e, SubChatItemStatus.Failed));
        item.CancelRequested += () => End("Testing cancelled.", SubChatItemStatus.Interrupted);
        AddDelegatedSubChatItem(item);
        tester.Configure(CliService.ClaudeExePath, _workingDirectory);
        tester.RunTests(QaTesterService.BuildTestContext(changedFiles,
            Messages.Where(m => m.IsUser || m.IsAssistant).Select(m => (m.IsUser ? "user" : "assistant", m.Text)).ToList(), null));
    }
}
