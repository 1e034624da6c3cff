using System.IO;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;
using QuaraLia.Core.Services.Tools;

namespace QuaraLia.Services;

/// <summary>
/// Which concrete chat backend the Secretary ended up with — the OpenAI-compatible
/// loop (the assignment resolved to a configured model) or the Claude Code
/// subprocess (the assignment is empty or resolved to something unusable — see
/// <see cref="SecretaryBackendBuilder.Build"/>).
/// </summary>
public enum SecretaryBackendKind
{
    Cognit,
    Claude,
}

/// <summary>
/// What <see cref="SecretaryBackendBuilder.Build"/> produced for a chat: the
/// backend itself, which kind it is, and the name the Secretary introduces
/// itself as in the chat ("Claude" for the fallback, otherwise the assigned
/// cognit's own <see cref="Cognit.Name"/>).
/// </summary>
public sealed record SecretaryBackendResult(ICliChatBackend Backend, SecretaryBackendKind Kind, string ActingName);

/// <summary>
/// Everything a backend needs that <see cref="SecretaryBackendBuilder"/>
/// already settled: which kind to build, the per-chat working directory and
/// system prompt, and — for <see cref="SecretaryBackendKind.Cognit"/> only —
/// the resolved provider/model and a secretary toolset.
/// </summary>
public sealed record SecretaryBackendSpec(
    SecretaryBackendKind Kind,
    string WorkingDir,
    string SystemPrompt,
    OpenAiProvider? Provider,
    Cognit? Cognit,
    ToolRegistry? Tools,
    OpenAiCompatibleService? Llm,
    string ClaudeExePath);

/// <summary>
/// Builds the chat backend the Secretary runs on — a plain provider+model
/// (cognit) loop when the <c>secretary</c> role resolves to a configured model,
/// otherwise the Claude CLI subprocess (unassigned or unusable assignment →
/// fallback to a Claude CLI subprocess; that is the designed fallback, not an
/// error).
/// </summary>
public sealed class SecretaryBackendBuilder
{
    /// <summary>The cognit-assignments role discriminator this builder resolves.</summary>
    public const string SecretaryRole = "secretary";

    /// <summary>
    /// Passed to every OpenAiCliBackend as its iteration limit; the Claude branch does not use it.
    /// </summary>
    private const int MaxIterations = 200;

    private readonly CognitRegistry _cognits;
    private readonly OpenAiProviderRegistry _providers;
    private readonly OpenAiCompatibleService _llm;
    private readonly Func<SecretaryBackendSpec, ICliChatBackend> _backendFactory;

    /// <param name="backendFactory">
    /// Constructs the concrete backend from a fully-resolved spec. Defaults to
    /// the real <see cref="OpenAiCliBackend"/> / <see cref="InProcessCliBackendFactory"/>
    /// construction — kept behind a seam so tests can assert the Cognit/Claude
    /// fallback branch itself without actually launching a Claude CLI process.
    /// </param>
    public SecretaryBackendBuilder(
        CognitRegistry cognits,
        OpenAiProviderRegistry providers,
        OpenAiCompatibleService llm,
        Func<SecretaryBackendSpec, ICliChatBackend>? backendFactory = null)
    {
        _cognits = cognits ?? throw new ArgumentNullException(nameof(cognits));
        _providers = providers ?? throw new ArgumentNullException(nameof(providers));
        _llm = llm ?? throw new ArgumentNullException(nameof(llm));
        // Only the factory may be null; the three services are required and throw on null.
        _backendFactory = backendFactory ?? DefaultBackendFactory;
    }

    /// <summary>
    /// Resolves the <c>secretary</c> role to a concrete chat backend.
    ///
    /// The assignment, provider, and configuration checks are completed
    /// *before* the Cognit backend or its toolset is constructed. Any failed
    /// step falls back to the Claude backend.
    /// </summary>
    /// <param name="chatId">
    /// Carried into the system prompt so the model knows which chat it works on.
    /// </param>
    /// <param name="project">Same, for <paramref name="chatId"/>.</param>
    /// <param name="workingDir">
    /// Working directory the chat's tools resolve relative paths against, and
    /// (for the Claude branch) the directory the Claude CLI is launched in.
    /// </param>
    /// <param name="claudeExePath">
    /// Explicit path to the Claude CLI executable — passed straight through to
    /// <see cref="InProcessCliBackendFactory.Create"/>.
    /// </param>
    public SecretaryBackendResult Build(string chatId, string project, string workingDir, string claudeExePath)
    {
        // An assignment whose CognitId is null counts as unassigned even if a cognit came back.
        // Only a non-null id, a resolved cognit and a non-empty ModelId go on to the provider
        // checks.
        var (assignment, cognit) = _cognits.ResolveRole(SecretaryRole);

        // Prefer Cognit only after every Cognit prerequisite has been satisfied.
        // Any failure in the chain is a Claude fallback.
        if (assignment?.CognitId != null && cognit is not null && !string.IsNullOrEmpty(cognit.ModelId))
        {
            var provider = _providers.GetById(cognit.ProviderId);
            // Any false condition here sends the chat to the Claude branch: a missing or disabled
            // provider, one the service does not consider configured, or a working directory that
            // is blank or does not exist. Nothing Cognit-specific has been built yet, so falling
            // back leaves nothing behind.
            if (provider is not null &&
                provider.Enabled &&
                _llm.IsProviderConfigured(provider) &&
                !string.IsNullOrWhiteSpace(workingDir) &&
                Directory.Exists(workingDir))
            {
                // The cognit's Name is used both inside the prompt and as ActingName in the
                // result, so on this branch the two always agree.
                var acting = cognit.Name;
                var systemPrompt = BuildSystemPrompt(chatId, project, acting,
                    SecretaryBackendKind.Cognit);
                var tools = BuildSecretaryToolset();
                return new SecretaryBackendResult(
                    _backendFactory(new SecretaryBackendSpec(
                        SecretaryBackendKind.Cognit, workingDir, systemPrompt,
                        provider, cognit, tools, _llm, claudeExePath)),
                    SecretaryBackendKind.Cognit,
                    acting);
            }
        }

        // The fixed "Secretary" name goes in the system prompt; the backend is
        // launched under the secretary role.
        var claudePrompt = BuildSystemPrompt(chatId, project, "Claude", SecretaryBackendKind.Claude);
        // The Claude spec carries no provider, cognit, tools or service. The default factory's
        // Claude path reads only WorkingDir, ClaudeExePath and SystemPrompt, so a custom factory
        // must check Kind before reading the nullable fields.
        var backend = _backendFactory(new SecretaryBackendSpec(
            SecretaryBackendKind.Claude, workingDir, claudePrompt,
            Provider: null, Cognit: null, Tools: null, Llm: null, ClaudeExePath: claudeExePath));
        // "Claude" must match the name passed to BuildSystemPrompt just above, or the prompt and
        // the reported acting name would disagree.
        return new SecretaryBackendResult(backend, SecretaryBackendKind.Claude, "Claude");
    }

    /// <summary>
    /// The Secretary's toolset: <see cref="DefaultToolset.Create"/> minus file
    /// writes/edits and web fetch/search. Shell, filesystem reads and the rest
    /// of the default execution surface are kept.
    /// </summary>
    internal static ToolRegistry BuildSecretaryToolset()
    {
        var toolset = DefaultToolset.Create();
        // Removal matches names ordinally and case-sensitively, so each entry only drops a tool
        // registered with exactly that spelling.
        toolset.Remove(OmittedToolNames);
        return toolset;
    }

    private static readonly IReadOnlySet<string> OmittedToolNames =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "Write",
            "Edit",
            "WebFetch",
            "WebSearch",
        };

    /// <summary>
    /// Builds the system-prompt block both branches share: who the Secretary
    /// is, which chat it serves, its job, and its authority to speak in the
    /// chat as set by the owner's standing instruction.
    /// </summary>
    public static string BuildSystemPrompt(string chatId, string project, string actingName, SecretaryBackendKind kind)
    {
        var sb = new System.Text.StringBuilder(2048);
        // actingName, chatId and project are inserted verbatim with no escaping.
        sb.AppendLine($"You are {actingName}, acting as the Secretary for a single chat in the QuaraLia desktop app.");
        sb.AppendLine("\"Secretary\" is your fixed role. You are not the assistant in the chat — you work on the owner's");
        sb.AppendLine("behalf, one level up, to keep this particular conversation on track over time.");
        sb.AppendLine();
        sb.AppendLine("# The chat you serve");
        sb.AppendLine();
        sb.AppendLine($"- Chat id: {chatId}");
        sb.AppendLine($"- Project: {project}");
        sb.AppendLine("Everything you observe, decide, and write is about THIS chat and no other. When you read the");
        sb.AppendLine("app's state or post a message, scope it to this chat id.");
        sb.AppendLine();
        sb.AppendLine("# Your job");
        sb.AppendLine();
        sb.AppendLine("1. Interview the owner to learn what they want the Secretary to watch for and do in this chat:");
        sb.AppendLine("   what counts as progress, what must never be missed, when to speak up, and when to stay quiet.");
        // The iml-api command names in this text are what the model will call, so renaming those
        // commands means updating this prompt as well.
        sb.AppendLine("2. Then WRITE the standing instruction yourself, through the iml-api Secretary instruction");
        sb.AppendLine("   commands: `iml-api secretary.setInstruction` to write it, `iml-api secretary.getInstruction`");
        sb.AppendLine("   and `iml-api secretary.listInstructions` to re-read it. You are expected to come back and");
        sb.AppendLine("   REVISE it as the chat and the owner's wishes change — reading the current instruction first,");
        sb.AppendLine("   then rewriting it — not to write it once and forget it.");
        sb.AppendLine();
        sb.AppendLine("# Write the instruction for your own future self");
        sb.AppendLine();
        sb.AppendLine("The standing instruction you write is not a note to the owner — it is the exact prompt you will be");
        sb.AppendLine("handed on every periodic pass over this chat. So write it for the version of you that wakes up");
        sb.AppendLine("later with no memory of this interview: state the goal, the signals to look for, and the");
        sb.AppendLine("ACCEPTANCE CONDITIONS spelled out concretely enough that a future pass can decide, on its own,");
        sb.AppendLine("whether they are met. Vague standing instructions produce vague passes.");
        sb.AppendLine();
        sb.AppendLine("# Speaking in the chat");
        sb.AppendLine();
        sb.AppendLine("A periodic pass may post a message into the main chat under your own name and the owner's standing");
        sb.AppendLine("authority. That is real authority the owner delegates to you, so the standing instruction must be");
        sb.AppendLine("EXPLICIT about what you are authorised to say and when — what a pass may raise, how it should be");
        sb.AppendLine("worded, and what it must never claim on the owner's behalf. If the instruction does not authorise");
        sb.AppendLine("a message, a pass stays silent.");
        return sb.ToString();
    }

    private static ICliChatBackend DefaultBackendFactory(SecretaryBackendSpec spec)
    {
        if (spec.Kind == SecretaryBackendKind.Cognit)
        {
            // Guaranteed non-null here by Build(): the Cognit branch only ever
            // exists on a SecretaryBackendSpec produced after resolution
            // succeeded (assignment present, cognit present, non-empty model id).
            return new OpenAiCliBackend(
                spec.Provider!, spec.Cognit!.ModelId, spec.WorkingDir!, spec.SystemPrompt,
                spec.Llm!, spec.Tools, MaxIterations, spec.Cognit.Temperature, spec.Cognit.MaxTokens);
        }

        // Arguments are positional. SecretaryRole goes last, so the subprocess runs under the same
        // role name the assignment was resolved from.
        return InProcessCliBackendFactory.Create(
            spec.WorkingDir, spec.ClaudeExePath,
            null,
            false, null,
            spec.SystemPrompt,
            true,
            SecretaryRole);
    }
}
