using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Resolves the live role-routing table from settings.json on disk, so route planning
/// resolves from that one file rather than from whichever process happens to hold
/// connected sockets to the mesh nodes.
/// </summary>
public static class RoleRoutingDiskReader
{
  /// <summary>
  /// Builds the report from the settings file under <paramref name="settingsDir"/> (the
  /// directory, not the file: <see cref="SettingsService"/> owns the file path).
  /// </summary>
  public static IReadOnlyList<RoleRoutingRow> Build(string settingsDir) => Build(new SettingsService(settingsDir));

  /// <summary>
  /// Builds the report through the given <paramref name="settingsService"/>.
  /// </summary>
  internal static IReadOnlyList<RoleRoutingRow> Build(SettingsService settingsService)
  {
    var (cognits, router) = BuildRouter(settingsService);
    // No breaker seam is passed, so rows built from disk always report BreakerOpen as false.
    return RoleRoutingRows.Build(cognits, router);
  }

  /// <summary>
  /// Loads the settings and constructs the live routing world from that snapshot.
  /// </summary>
  internal static (CognitRegistry Cognits, LlmRoleRouter Router) BuildRouter(SettingsService settingsService)
  {
    // A present-but-unloadable settings file must REFUSE routing rather than route from
    // defaults: every downstream fact (which cognit a role is assigned, what it resolves
    // to) would otherwise be enumerated against schema-default roles while settings.json
    // holds the real assignments.
    if (!settingsService.TryLoad(out var snapshot, out var settingsLoadError))
    {
      // The fallback name only shapes the error message.
      var settingsPath = string.IsNullOrEmpty(settingsService.SettingsFilePath)
        ? "settings.json"
        : settingsService.SettingsFilePath;
      throw new SettingsLoadFailedException(
        $"Refusing to report role routing: settings.json at '{settingsPath}' is present but could " +
        $"not be loaded ({settingsLoadError ?? "unknown load error"}). The roles shown would be defaults, " +
        $"not what is configured. Fix or remove the file, then retry.");
    }

    // The snapshot that just loaded is passed on, so nothing below reads the file again.
    return BuildRouter(settingsService, snapshot);
  }

  /// <summary>
  /// The router-construction seam, taking the snapshot the caller READ so everything is
  /// constructed from that one snapshot.
  /// </summary>
  internal static (CognitRegistry Cognits, LlmRoleRouter Router) BuildRouter(SettingsService settingsService, AppSettings snapshot)
  {
    // Every call builds fresh instances from the snapshot, so the report reflects settings on disk
    // rather than state held by a running router.
    var cognits = new CognitRegistry(settingsService, snapshot, new ImmediateUiDispatcher());
    var providers = new OpenAiProviderRegistry(settingsService, snapshot);
    var localLlmService = new OllamaService();
    var promptService = new RolePromptService();
    var vault = new SecretVaultService(settingsService, snapshot);
    // The vault is reloaded before it is handed to the service the router is built on.
    vault.Reload();
    var router = new LlmRoleRouter(new OpenAiCompatibleService(vault), cognits, providers, localLlmService, promptService);
    return (cognits, router);
  }
}

/// <summary>
/// One row of the role-routing report. The identifying facts a caller branches on: whether
/// the role resolves to Claude (and if not, which provider) and which model the live
/// precedence table selects — resolved through the SAME <c>CognitRegistry</c> and
/// <c>LlmRoleRouter</c> methods the routing itself uses.
/// </summary>
public sealed record RoleRoutingRow(
  string Role,
  string? CognitId,
  string? CognitLabel,
  bool ResolvesToClaude,
  string ResolvesTo,
  string ResolvedModel,
  /// <summary>
  /// Non-null when the router holds a provider instance for this role's provider id but
  /// that instance is NOT usable. Null when the provider is usable.
  /// </summary>
  string? ProviderIssue = null,
  /// <summary>
  /// True when the resolved provider's node breaker is OPEN right now, so a role can
  /// "resolve to" a model while no call to it can succeed. False whenever the cognit
  /// carries no providerId.
  /// </summary>
  bool BreakerOpen = false,
  /// <summary>The breaker's recorded diagnostic reason when open; null otherwise.</summary>
  string? BreakerReason = null);

/// <summary>
/// Pure projection of the live role-routing state into reportable rows. Contains NO
/// settings validation and NO file read — those are the caller's concern. Ordering is
/// <see cref="LlmRoleRouter.KnownRoles"/>.
/// </summary>
public static class RoleRoutingRows
{
  /// <summary>
  /// This yields one row per known role, in that order. Without a breaker seam, every row reads as
  /// closed.
  /// </summary>
  public static List<RoleRoutingRow> Build(
    CognitRegistry registry, LlmRoleRouter router,
    Func<string, (bool Open, string? Reason)>? breakerState = null) =>
    LlmRoleRouter.KnownRoles
      .Select(role => BuildOne(registry, router, role, breakerState))
      .ToList();

  /// <summary>
  /// The breaker-state seam: resolve the role to its provider instance and peek that
  /// instance's node-scope breaker. Returns (false, null) when the cognit carries no
  /// providerId or the provider is unknown or has no machine.
  /// </summary>
  public static Func<string, (bool Open, string? Reason)> BreakerSeam(
    CognitRegistry cognits, OpenAiProviderRegistry providers, OpenAiCompatibleService openAiService) =>
    role =>
    {
      var (assignment, cognit) = cognits.ResolveRole(role);
      // A role with no assigned cognit, or whose cognit is not found, reads as closed.
      if (assignment?.CognitId == null || cognit == null) return (false, null);
      var provider = providers.GetById(cognit.ProviderId);
      // Without a machine id there is no node breaker to peek.
      if (provider == null || string.IsNullOrEmpty(provider.MachineId)) return (false, null);
      return openAiService.PeekNodeBreaker(provider.MachineId);
    };

  public static RoleRoutingRow BuildOne(
    CognitRegistry registry, LlmRoleRouter router, string role,
    Func<string, (bool Open, string? Reason)>? breakerState = null)
  {
    // Identifying facts only: the assigned cognit and the resolved target (role provider
    // + which model the live table selects). A failing breaker lookup reads as closed.
    var cognitId = registry.GetRoleAssignment(role)?.CognitId;
    // An assignment naming an unknown cognit keeps its id but leaves the label null.
    var cognit = cognitId != null ? registry.GetById(cognitId) : null;
    var target = router.GetProvider(role);
    (bool Open, string? Reason) breaker;
    // A null seam, a null result and a thrown exception all read as closed, so one failing lookup
    // cannot stop the whole report.
    try { breaker = breakerState?.Invoke(role) ?? (false, null); }
    catch { breaker = (false, null); }
    // ResolvesTo is the provider's enum name, and ResolvesToClaude compares against that same
    // value.
    return new RoleRoutingRow(
      Role: role,
      CognitId: cognitId,
      CognitLabel: cognit?.Name,
      ResolvesToClaude: target == LlmProvider.Claude,
      ResolvesTo: target.ToString(),
      ResolvedModel: router.GetResolvedModelForReport(role, target),
      ProviderIssue: router.DescribeUnusableProvider(role),
      BreakerOpen: breaker.Open,
      BreakerReason: breaker.Reason);
  }

  // The executor roles: an assigned cognit makes these roles run their phase themselves.
  private static readonly string[] ExecutorRoles = ["developer", "reviewer"];

  /// <summary>
  /// Warns that assigning a cognit to an executor role makes that cognit RUN the phase
  /// itself with file/shell tools, rather than routing auxiliary calls. Null when no
  /// warning applies.
  /// </summary>
  public static string? ExecutorAssignmentWarning(string role, string? cognitId) =>
    cognitId != null && ExecutorRoles.Contains(role, StringComparer.OrdinalIgnoreCase)
      ? $"'{role}' is an EXECUTOR role: the assigned cognit now RUNS that phase itself — an " +
        $"agentic loop with file/shell tools (Read/Edit/Write/Bash) that edits the project tree " +
        $"directly, and on the developer leg with permission prompts skipped. This is not " +
        $"auxiliary-call routing. Clear it with `roles.clear {{\"role\":\"{role}\"}}` or pin the " +
        $"role back to Claude by assigning it with no cognitId."
      : null;

  /// <summary>
  /// Tells the operator that a write also carried a pending settings migration which
  /// pinned the listed executor-role assignments back to Claude. Null when nothing was
  /// retired.
  /// </summary>
  public static string? MigratedExecutorRetirementWarning(IReadOnlyList<string> retired) =>
    retired is { Count: > 0 }
      ? $"this write also carried a pending settings migration to disk: the developer/reviewer roles " +
        $"now EXECUTE their phase with tools, so pre-existing (previously inert) assignments were pinned " +
        $"back to Claude — [{string.Join(", ", retired)}]. Nothing else about your assignment changed; " +
        $"re-assign those roles deliberately (`roles.assign`) if you want them on a cognit."
      : null;

  /// <summary>
  /// Warns that a role is reported as routed to a provider that is NOT usable, so it will
  /// actually run on Claude on the executor legs and auxiliary calls to it fail. Null
  /// when the provider is usable.
  /// </summary>
  public static string? UnusableProviderWarning(string role, string? resolvesTo, string? providerIssue) =>
    providerIssue != null
      ? $"the route is reported as '{resolvesTo}' but that provider is NOT usable ({providerIssue}) — " +
        $"'{role}' will actually run on Claude on the executor legs, and auxiliary calls to it fail. " +
        $"Fix the provider (`providers.update`) or the assignment does not take."
      : null;
}
