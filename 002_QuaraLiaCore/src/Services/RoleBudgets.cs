using System.Diagnostics;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

/// <summary>
/// Derives a wall-clock budget for a role call from the request it is about to make, so
/// one fixed ceiling no longer decides for both a small reasoning prompt and a large
/// dump through the mesh. The budget is a function of input size instead of a guess.
/// </summary>
public static class RoleBudgets
{
  /// <summary>
  /// The least a call is ever given, before headroom — the fit line's own intercept.
  /// </summary>
  private const double FitInterceptSeconds = 15.0;

  /// <summary>
  /// Seconds of wall-clock cost per INPUT token, from a static fit. It describes one
  /// inference backend, not anything universal.
  /// </summary>
  private const double FitSlopeSecondsPerToken = 0.0029;

  /// <summary>
  /// Characters per input token for ordinary ASCII input — the denominator under which
  /// <see cref="EstimateInputTokens"/> counts tokens.
  /// </summary>
  private const double AsciiCharsPerToken = 4.0;

  /// <summary>Chars/token for non-ASCII text, conservative so CJK/emoji is not undercounted.</summary>
  private const double NonAsciiCharsPerToken = 1.5;

  /// <summary>
  /// The headroom multiplier on the time VALUE of an estimate — what a caller may hold
  /// back beyond the work itself, expressed as a multiplicative factor.
  /// </summary>
  internal const double HeadroomMultiplier = 2.0;

  /// <summary>
  /// Output rate assumed for the output-side estimate. A call that emits tokens faster
  /// than this is simply given a little more time than it needs; a call with no
  /// maximum output tokens gets no output-side estimate at all.
  /// </summary>
  private const double OutputTokensPerSecond = 30.0;

  /// <summary>
  /// Wires the learned budget in a level above. Returning null leaves the derived value
  /// unchanged. It can only LENGTHEN the derived value, never shorten it.
  /// </summary>
  public static Func<RoleTarget, TimeSpan?>? LearnedBudgetProvider;

  /// <summary>
  /// Receives the eventual answer of a body whose budget already expired, together with
  /// how long it took from call start. It is NOT retry — the call has already been
  /// counted and recorded as the failure.
  /// </summary>
  public static Action<RoleTarget, TimeSpan>? LateAnswerSink;

  /// <summary>
  /// How many late-answer waits may be outstanding at once. Past the cap the budget
  /// expiry cancels the body and DISPOSES its token source.
  /// </summary>
  internal const int MaxConcurrentLateWaits = 4;

  /// <summary>Free waiter slots.</summary>
  internal static int LateWaitSlotsAvailable => _lateWaitSlots.CurrentCount;

  /// <summary>
  /// Starts full. A slot is taken with a non-blocking Wait(0) when a late wait begins, and it is
  /// given back only in MonitorLateAnswerAsync.
  /// </summary>
  private static readonly SemaphoreSlim _lateWaitSlots = new(MaxConcurrentLateWaits, MaxConcurrentLateWaits);

  /// <summary>
  /// The longest any single call may run. Taken from <see cref="MeshLlmNodeLink.NodeChatTimeout"/>
  /// — one definition — less a minute of margin so this process's own cancellation is
  /// what fires, with as much structured context as it has, rather than the transport's
  /// opaque timeout winning the race.
  /// </summary>
  public static readonly TimeSpan Ceiling = MeshLlmNodeLink.NodeChatTimeout - TimeSpan.FromMinutes(1);

  /// <summary>
  /// Rough input size in tokens. CHAR-BASED by deliberate choice: ASCII and non-ASCII
  /// characters are counted against their own chars-per-token ratios.
  /// </summary>
  internal static int EstimateInputTokens(string prompt)
  {
    // Null and empty both count as zero tokens, so the input estimate falls back to the fit
    // intercept alone.
    if (string.IsNullOrEmpty(prompt)) return 0;
    var nonAscii = 0;
    // This counts UTF-16 code units, so a character outside the BMP, such as most emoji, adds two
    // to the non-ASCII count.
    foreach (var c in prompt) if (c > 127) nonAscii++;
    var ascii = prompt.Length - nonAscii;
    // The cast truncates. 400 ASCII and 30 non-ASCII characters give 100 + 20 = 120 tokens, and 10
    // ASCII characters give 2.5, read as 2.
    return (int)Math.Min(int.MaxValue, (ascii / AsciiCharsPerToken) + (nonAscii / NonAsciiCharsPerToken));
  }

  /// <summary>
  /// The derived budget, lengthened by the learned provider, never below the base budget
  /// and never above <see cref="Ceiling"/>.
  /// </summary>
  public static TimeSpan Derive(RoleTarget target, string prompt, TimeSpan baseBudget)
  {
    // These targets skip the fit, the learned provider and Ceiling alike, so a base budget above
    // Ceiling is returned unchanged.
    if (target.Kind is RoleTargetKind.ClaudeCode or RoleTargetKind.OpenAi)
      return baseBudget; // no fit for these targets; the configured value is the only basis

    var tokens = EstimateInputTokens(prompt);
    // Headroom multiplies the whole fit line. 10,000 tokens give (15 + 29) x 2 = 88 s, and an
    // empty prompt gives 30 s.
    var fromInput = (FitInterceptSeconds + (FitSlopeSecondsPerToken * tokens)) * HeadroomMultiplier;
    // A null, zero or negative maximum gives no output estimate. 3,000 tokens give 100 s, with no
    // headroom applied.
    var fromOutput = target.MaxOutputTokens is > 0 and var t
      ? t / OutputTokensPerSecond
      : 0.0;
    // The larger of the two estimates wins; they are not added.
    var derived = TimeSpan.FromSeconds(Math.Max(fromInput, fromOutput));

    // The provider may LENGTHEN a budget, but only in that direction. Bounded below by
    // what the caller asked for and above by Ceiling.
    var learned = LearnedBudgetProvider?.Invoke(target) ?? TimeSpan.Zero;
    if (learned > derived) derived = learned;

    // The base floor is applied after the learned value, so neither can pull the result below what
    // the caller asked for.
    var budget = derived < baseBudget ? baseBudget : derived;
    // Ceiling is applied last and wins even over a base budget that exceeds it.
    return budget < Ceiling ? budget : Ceiling;
  }

  /// <summary>
  /// The point at which a running call is worth a warning: half the derived budget, but
  /// never earlier than the configured warning threshold.
  /// </summary>
  public static TimeSpan WarnThreshold(RoleTarget target, string prompt, TimeSpan baseWarn)
  {
    if (target.Kind is RoleTargetKind.ClaudeCode or RoleTargetKind.OpenAi)
      return baseWarn;

    // The floor handed to Derive here is baseWarn, not the call's base budget. With a derived 88 s
    // and baseWarn of 30 s, the warning comes at 44 s.
    var half = TimeSpan.FromTicks(Derive(target, prompt, baseWarn).Ticks / 2);
    return half > baseWarn ? half : baseWarn;
  }

  /// <summary>
  /// Runs <paramref name="body"/> under the derived budget. When the budget expires the
  /// overrun is logged and reported, a mesh-node body may be left running to deliver its
  /// late answer, and <see cref="RoleBudgetExceededException"/> is thrown.
  /// </summary>
  public static async Task<T> RunWithBudgetAsync<T>(
    LlmRoleRouter router, string role, string prompt, TimeSpan baseBudget, CancellationToken outerCt,
    Func<CancellationToken, Task<T>> body,
    TimeSpan? lateWaitCeiling = null,
    TimeSpan? budgetOverride = null)
  {
    var target = router.ResolveTarget(role);
    // An override bypasses Derive entirely, so it is bounded by neither the base budget nor
    // Ceiling.
    var budget = budgetOverride ?? Derive(target, prompt, baseBudget);
    // By default the body may keep running up to the full transport timeout, one minute past
    // Ceiling.
    var waitCeiling = lateWaitCeiling ?? MeshLlmNodeLink.NodeChatTimeout;
    // startUtc stamps the late answer through the replaceable Clock, while the stopwatch times the
    // log line and the exception.
    var startUtc = Clock();
    var sw = Stopwatch.StartNew();
    // hardCts is the ONLY cancellation that ever reaches the body. It stays un-cancelled on
    // the normal budget path, so the body keeps running until waitCeiling or the caller's
    // own cancellation.
    var hardCts = CancellationTokenSource.CreateLinkedTokenSource(outerCt);
    // This bounds the body, including any late wait, independently of the budget.
    hardCts.CancelAfter(waitCeiling);
    var budgetCts = new CancellationTokenSource();
    try
    {
      // The budget is armed before the body is invoked, so the body's synchronous start counts
      // against it.
      budgetCts.CancelAfter(budget);
      Task<T> bodyTask;
      try
      {
        // The body's async flow takes this value when invoked, and the finally clears it again for
        // this method's own flow.
        CurrentBudget.Value = new RoleBudgetScope { Budget = budget, BudgetToken = budgetCts.Token, OuterToken = outerCt };
        bodyTask = body(hardCts.Token);
      }
      finally { CurrentBudget.Value = null; }

      // The budget signal and the body race here rather than registering on budgetCts —
      // that way a body which finishes in time never sees cancellation.
      var budgetExpired = Task.Delay(Timeout.Infinite, budgetCts.Token);
      // A body that finishes in time, whether it succeeds or fails, returns or rethrows its own
      // result unchanged.
      if (await Task.WhenAny(bodyTask, budgetExpired).ConfigureAwait(false) == bodyTask)
      {
        hardCts.Dispose();
        return await bodyTask.ConfigureAwait(false);
      }

      // Propagate the caller's own cancellation unchanged — converting it would invert
      // callers that react to OperationCanceledException as abandonment.
      if (outerCt.IsCancellationRequested)
      {
        hardCts.Dispose();
        // hardCts is linked to outerCt, so the body already sees this cancellation.
        outerCt.ThrowIfCancellationRequested();
      }

      sw.Stop();
      CoreDiagnostics.Log(
        "LLM_ROUTER",
        $"Role '{role}' exceeded its {budget.TotalSeconds:F0}s budget after {sw.Elapsed.TotalSeconds:F1}s " +
        $"(target {target.Kind}, machine {target.MachineId ?? "-"}, model {target.Model ?? "-"}; " +
        $"budget from fit {FitInterceptSeconds:F0}s + {FitSlopeSecondsPerToken}s/token on " +
        $"~{EstimateInputTokens(prompt)} input tokens x{HeadroomMultiplier:F1}, " +
        $"maxTokens {target.MaxOutputTokens?.ToString() ?? "-"} at {OutputTokensPerSecond:F0} tok/s, " +
        $"base {baseBudget.TotalSeconds:F0}s, ceiling {Ceiling.TotalSeconds:F0}s).");
      // The overrun is reported whether or not a late wait follows.
      router.ReportBudgetOverrun(target);
      // Past MaxConcurrentLateWaits the budget expiry cancels and disposes instead of
      // queueing another waiter.
      if (target.Kind == RoleTargetKind.MeshNode && _lateWaitSlots.Wait(0))
        MonitorLateAnswerAsync(bodyTask, hardCts, target, startUtc);
      else
      {
        // Non-mesh targets lose their body here, and so do mesh targets when no slot is free.
        hardCts.Cancel();
        hardCts.Dispose();
      }
      // This is thrown in both branches, so a late answer never turns the call into a success.
      throw new RoleBudgetExceededException(role, sw.Elapsed, budget, target);
    }
    finally
    {
      // budgetCts is disposed on every exit. On the late-wait path, hardCts belongs to
      // MonitorLateAnswerAsync instead.
      budgetCts.Dispose();
    }
  }

  /// <summary>
  /// Waits for the body whose budget already expired, records the eventual answer,
  /// disposes the transport token source, and RELEASES the waiter slot so every outcome
  /// returns capacity.
  /// </summary>
  private static async Task MonitorLateAnswerAsync<T>(Task<T> bodyTask, CancellationTokenSource hardCts, RoleTarget target, DateTime startUtc)
  {
    // The caller starts this without awaiting it, so it runs detached after the budget exception
    // is thrown.
    try
    {
      await bodyTask.ConfigureAwait(false);
      // Only a successful body reaches the sink. Faults, cancellation and exceptions from the sink
      // itself are all absorbed below.
      LateAnswerSink?.Invoke(target, Clock() - startUtc);
    }
    catch
    {
      // The budget failure was already recorded and counted. Nothing here changes it.
    }
    finally
    {
      hardCts.Dispose();
      // This runs once for each slot taken, whatever the outcome, so capacity always returns.
      _lateWaitSlots.Release();
    }
  }

  /// <summary>
  /// Ambient budget for the call running on this async chain. AsyncLocal flows into the
  /// awaited bodies, so nested calls see the same value.
  /// </summary>
  internal static readonly AsyncLocal<RoleBudgetScope?> CurrentBudget = new();

  /// <summary>
  /// Clock the late-answer stamp is taken from. Overridable so a test can drive the
  /// stamping through the late-answer path without waiting the real wall time.
  /// </summary>
  public static Func<DateTime> Clock = () => DateTime.UtcNow;
}

/// <summary>
/// What <see cref="RoleBudgets.RunWithBudgetAsync{T}"/> published for the duration of one
/// role call, so a nested call can bound itself to that same window rather than constructing
/// its own.
/// </summary>
internal sealed class RoleBudgetScope
{
  /// <summary>The derived window.</summary>
  public TimeSpan Budget;

  /// <summary>Fires at <see cref="Budget"/> (the derived window).</summary>
  public CancellationToken BudgetToken;

  /// <summary>The caller's own cancellation.</summary>
  public CancellationToken OuterToken;
}

/// <summary>
/// Thrown when a role call exhausts its derived budget. Carries the
/// <see cref="RoleTarget"/> distinctly from the budget so a caller reacting to this can tell
/// WHICH target stalled.
/// </summary>
public sealed partial class RoleBudgetExceededException : Exception
{
  public string Role { get; }
  public TimeSpan Elapsed { get; }
  public TimeSpan Budget { get; }
  public RoleTarget Target { get; }
}
