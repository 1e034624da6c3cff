/*
 * Sends a work chat's new messages, and related lists, to a language model through a role router,
 * and turns the JSON array it returns into typed records for three jobs: finding new debts,
 * closing open debts, and judging whether backlog proposals are stale. Each public method builds a
 * user prompt of fenced sections, calls GenerateWithFallbackAsync with a system prompt and an
 * optional one-shot fallback delegate, then parses the reply. Parsing drops every element that
 * fails validation instead of failing the whole reply. Text copied into prompts goes through the
 * Strip helpers, so quoted content cannot reproduce the section markers the prompt itself uses.
 * The staleness parser reruns the staleness prompt builder to learn which proposals were actually
 * shown, so the builder and the parser must keep sharing the same limits.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Классификатор роли «Секретарь». Читает ДЕЛЬТУ рабочего чата (только новые
/// сообщения с прошлого прохода) и находит в ней долги
/// (<c>UserTodo</c> / <c>Backlog</c> / <c>AnswerDraft</c> /
/// <c>DeferredCommitment</c>).
/// <para>
/// Здесь только извлечение кандидатов; дедупликация и фильтрация живут в
/// вызывающем сервисе.
/// </para>
/// <para>
/// <see cref="ClassifyAsync"/> сам таймаут не ставит — токен отмены
/// прокидывается в роутер напрямую, и дедлайн решает вызывающий сервис.
/// </para>
/// </summary>
public sealed class SecretaryClassifier
{
    /// <summary>
    /// Role key used both to look up the role prompt and to select the route in the router for all
    /// three calls.
    /// </summary>
    public const string Role = "secretary";

    /// <summary>
    /// Staleness prompt caps: at most 8 proposals, 6 listed candidates each, and a total budget
    /// counted only over debt and candidate text after clipping. Header lines are not counted.
    /// </summary>
    internal const int MaxStalenessProposals = 8;
    internal const int MaxStalenessCandidatesPerProposal = 6;
    internal const int MaxStalenessPromptChars = 24000;
    /// <summary>
    /// Each debt or candidate text is clipped to this length before the total budget check, so the
    /// budget sees the clipped length.
    /// </summary>
    internal const int MaxStalenessDebtChars = 3000;
    internal const int MaxStalenessCandidateChars = 3000;
    /// <summary>
    /// Applied in ParseStaleness: longer reasons are clipped and logged, not rejected.
    /// </summary>
    internal const int MaxStalenessReasonChars = 1000;

    private readonly LlmRoleRouter _router;
    private readonly RolePromptService _rolePrompts;
    /// <summary>
    /// Optional fallback taking prompt, system prompt and token. When null, the router is handed a
    /// null fallback instead of a lambda.
    /// </summary>
    private readonly Func<string, string, CancellationToken, Task<string>>? _claudeOneShot;
    /// <summary>
    /// Optional per-chat source of lines shown to the model as work that already exists. A null
    /// provider, or one that returns null, yields an empty list.
    /// </summary>
    private readonly Func<string, IReadOnlyList<string>>? _openWorkProvider;

    /// <summary>
    /// Only stores its arguments. The two delegates are optional, and each feature that uses them
    /// runs without them.
    /// </summary>
    public SecretaryClassifier(
        LlmRoleRouter router,
        RolePromptService rolePrompts,
        Func<string, string, CancellationToken, Task<string>>? claudeOneShot = null,
        Func<string, IReadOnlyList<string>>? openWorkProvider = null)
    {
        _router = router;
        _rolePrompts = rolePrompts;
        _claudeOneShot = claudeOneShot;
        _openWorkProvider = openWorkProvider;
    }

    /// <summary>
    /// Находит долги в переданной дельте. Отмена пробрасывается наружу; отказ
    /// модели логируется и даёт пустой результат. Пустой результат — валидный
    /// ответ «долгов нет».
    /// </summary>
    public async Task<IReadOnlyList<SecretaryFinding>> ClassifyAsync(
        SecretaryClassifyRequest request,
        CancellationToken ct = default)
    {
        // A missing or empty delta short-circuits without a model call. The empty result is the
        // same value as the answer "no debts".
        if (request == null || request.Messages == null || request.Messages.Count == 0)
            return Array.Empty<SecretaryFinding>();

        // Fetched before the open-work list. A null here, from a failed lookup, is passed on to
        // the router unchanged.
        var system = SafeGetPrompt();
        // Сбой провайдера списка открытой работы не останавливает классификацию:
        // список — вспомогательный сигнал, а не условие работы классификатора.
        IReadOnlyList<string> openWork;
        // Cancellation from the provider is still rethrown. Any other exception only loses the
        // duplicate-avoidance hint.
        try { openWork = _openWorkProvider?.Invoke(request.ChatId) ?? Array.Empty<string>(); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"open-work provider failed for chat {request.ChatId}: {ex.Message}"); openWork = Array.Empty<string>(); }
        // Built once and captured by the fallback lambda, so the router path and the fallback path
        // send identical text.
        var prompt = BuildPrompt(request, openWork);

        string raw;
        try
        {
            // The fallback lambda receives the same token, so cancelling stops either path. The
            // lambda is created only when a delegate was supplied.
            raw = await _router.GenerateWithFallbackAsync(
                Role,
                prompt,
                system,
                _claudeOneShot == null ? null : () => _claudeOneShot(prompt, system, ct),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw; // таймаут/остановка — пусть решает вызывающий сервис
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"model call failed for chat {request.ChatId}: {ex.Message}");
            return Array.Empty<SecretaryFinding>();
        }

        // The request is passed along so every finding is stamped with its ChatId, FromSeq and
        // ToSeq.
        return ParseFindings(raw, request);
    }

    /// <summary>
    /// Авто-исход «долг закрыт». Читает ДЕЛЬТУ и список ОТКРЫТЫХ долгов этого
    /// чата; модель помечает, какие долги дельта либо закрывает (<c>done</c>),
    /// либо признаёт ложноположительными (<c>false-positive</c>). Закрытие —
    /// только по id долга из переданного списка.
    /// </summary>
    public async Task<IReadOnlyList<SecretaryClosureSignal>> ClassifyClosuresAsync(
        SecretaryClosureRequest request,
        CancellationToken ct = default)
    {
        // With no open debts there is nothing the model may close, so no call is made.
        if (request == null || request.OpenFindings == null || request.OpenFindings.Count == 0)
            return Array.Empty<SecretaryClosureSignal>();
        // An empty delta cannot confirm any closure, so this also returns without calling the
        // model.
        if (request.Messages == null || request.Messages.Count == 0)
            return Array.Empty<SecretaryClosureSignal>();

        // Closure uses the fixed ClosureSystemPrompt below, not the role prompt from
        // RolePromptService.
        var prompt = BuildClosurePrompt(request);

        string raw;
        try
        {
            raw = await _router.GenerateWithFallbackAsync(
                Role,
                prompt,
                ClosureSystemPrompt,
                _claudeOneShot == null ? null : () => _claudeOneShot(prompt, ClosureSystemPrompt, ct),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw; // таймаут/остановка — пусть решает вызывающий сервис
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"auto-close model call failed for chat {request.ChatId}: {ex.Message}");
            return Array.Empty<SecretaryClosureSignal>();
        }

        // Only ids present in request.OpenFindings survive parsing, whatever the model returns.
        return ParseClosures(raw, request);
    }

    /// <summary>Системная подсказка роли для вызова закрытия долгов.</summary>
    internal const string ClosureSystemPrompt =
        "Ты — СЕКРЕТАРЬ проекта в режиме ЗАКРЫТИЯ долгов. Тебе дают:\n" +
        "1) список ОТКРЫТЫХ долгов этого чата (каждый со своим id, типом и текстом);\n" +
        "2) новую ДЕЛЬТУ чата — только новые сообщения с прошлого прохода.\n\n" +
        "Твоя работа — решить, какие из ПЕРЕЧИСЛЕННЫХ открытых долгов эта дельта ЗАКРЫВАЕТ. Ничего не\n" +
        "придумывай: закрывать можно ТОЛЬКО долг из списка, по его id.\n\n" +
        "Долг закрывается ровно двумя исходами:\n" +
        "- \"done\" — долг реально ВЫПОЛНЕН (в дельте есть подтверждение: задачу завели, ключ положили,\n" +
        "  вопрос ответили, правку сделали);\n" +
        "- \"false-positive\" — это НИКОГДА не было настоящим долгом (классификатор ошибся ранее).\n\n" +
        "НЕ закрывай долг, если в дельте нет ЯВНОГО подтверждения — сомнение значит «оставь открытым».\n" +
        "НЕ используй исход \"not-achievable\" (это ручное решение владельца, не твоё).\n" +
        "НЕ закрывай долги типа deferred-commitment — их закрывает доставка, не ты.\n\n" +
        "Верни ТОЛЬКО JSON-массив, без пояснений и markdown. Каждый элемент:\n" +
        "[\n" +
        "  {\n" +
        "    \"findingId\": \"<id закрываемого долга из списка>\",\n" +
        "    \"outcome\": \"done\" | \"false-positive\",\n" +
        "    \"reason\": \"коротко и по делу: почему долг закрыт (что в дельте это доказывает)\",\n" +
        "    \"confidence\": 0.0..1.0,\n" +
        "    \"evidenceQuote\": \"<по желанию: короткая цитата из дельты-доказательства>\"\n" +
        "  }\n" +
        "]\n" +
        "Если дельта ничего не закрывает — верни []. Пустой массив лучше, чем ошибочное закрытие.";

    /// <summary>
    /// Lists open debts as "id=… type=…: text", then the delta. A debt with a null or empty id is
    /// omitted here, and ParseClosures excludes the same debts from the ids it accepts.
    /// </summary>
    internal static string BuildClosurePrompt(SecretaryClosureRequest request)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== ОТКРЫТЫЕ ДОЛГИ ЭТОГО ЧАТА ===");
        foreach (var finding in request.OpenFindings)
        {
            // The same skip rule as the openIds set in ParseClosures. If the two differ, a listed
            // debt could never be closed, or an unlisted one could be.
            if (finding == null || string.IsNullOrEmpty(finding.Id)) continue;
            sb.Append("- id=").Append(finding.Id)
              .Append(" type=").Append(finding.Type)
              .Append(": ").AppendLine(StripDeltaFences((finding.DebtText ?? "").Trim()));
        }
        sb.AppendLine("=== КОНЕЦ СПИСКА ДОЛГОВ ===");
        sb.AppendLine();
        sb.AppendLine("Ниже — новая ДЕЛЬТА чата. Реши, какие из перечисленных долгов она закрывает.");
        sb.AppendLine();
        sb.AppendLine("=== ДЕЛЬТА ===");
        foreach (var msg in request.Messages)
        {
            if (msg == null) continue;
            // Only manager and assistant messages reach the model. Messages with any other role,
            // or blank text, are left out.
            if (msg.Role != MessageRole.User && msg.Role != MessageRole.Assistant) continue;
            if (string.IsNullOrWhiteSpace(msg.Text)) continue;
            var who = msg.Role == MessageRole.User ? "МЕНЕДЖЕР" : "АССИСТЕНТ";
            // Closure prompts use StripDeltaFences alone, while BuildPrompt applies the wider
            // StripProseFences.
            sb.Append('[').Append(who).Append("] ").AppendLine(StripDeltaFences(msg.Text.Trim()));
        }
        sb.AppendLine("=== КОНЕЦ ДЕЛЬТЫ ===");
        return sb.ToString();
    }

    /// <summary>
    /// Parses the closure reply. No array or broken JSON gives an empty list, which means "close
    /// nothing".
    /// </summary>
    internal static IReadOnlyList<SecretaryClosureSignal> ParseClosures(string raw, SecretaryClosureRequest request)
    {
        var json = ExtractJsonArray(raw);
        if (json == null) return Array.Empty<SecretaryClosureSignal>();

        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException ex)
        {
            CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"unparseable auto-close JSON ({ex.Message})");
            return Array.Empty<SecretaryClosureSignal>();
        }

        // Ordinal, case-sensitive matching. An id that differs only in letter case is not
        // accepted.
        var openIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var finding in request.OpenFindings)
            if (finding != null && !string.IsNullOrEmpty(finding.Id)) openIds.Add(finding.Id);

        // The document is disposed after the loop. Every value kept is copied out as a string or a
        // double first.
        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<SecretaryClosureSignal>();

            var result = new List<SecretaryClosureSignal>();
            foreach (JsonElement el in root.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;

                string? findingId = GetString(el, "findingId")?.Trim();
                // The trim happens before the lookup, so " abc " matches the open id "abc".
                if (string.IsNullOrEmpty(findingId) || !openIds.Contains(findingId)) continue; // закрывать можно только долг из списка
                // Anything other than done or false-positive is skipped, including
                // "not-achievable", which the system prompt forbids.
                if (!TryMapClosureOutcome(GetString(el, "outcome"), out var outcome)) continue;

                var reason = GetString(el, "reason")?.Trim();
                // A closure without a reason is dropped even when its id and outcome are valid.
                if (string.IsNullOrWhiteSpace(reason)) continue;

                // A missing or non-numeric confidence becomes 0.0. A string such as "0.8" parses
                // to 0.8, and 1.7 is clamped to 1.0.
                double confidence = Math.Clamp(GetDouble(el, "confidence"), 0.0, 1.0);
                var quote = GetString(el, "evidenceQuote")?.Trim();
                // Evidence carries only the chat id and the quote. The two middle arguments stay
                // null because the reply gives no message position.
                SecretaryClosureEvidence? evidence = string.IsNullOrEmpty(quote)
                    ? null
                    : new SecretaryClosureEvidence(request.ChatId, null, null, quote);

                // Elements are not merged. Two entries naming the same finding produce two
                // signals, and the caller must deal with that.
                result.Add(new SecretaryClosureSignal(findingId, outcome, reason, confidence, evidence));
            }
            return result;
        }
    }

    /// <summary>
    /// Matching is trimmed and case-insensitive. "falsepositive" is accepted as the hyphenless
    /// spelling, and null or unknown text yields None with false.
    /// </summary>
    private static bool TryMapClosureOutcome(string? s, out SecretaryClosureOutcome outcome)
    {
        switch (s?.Trim().ToLowerInvariant())
        {
            case "done":
                outcome = SecretaryClosureOutcome.Done;
                return true;
            case "false-positive":
            case "falsepositive":
                outcome = SecretaryClosureOutcome.FalsePositive;
                return true;
            default:
                outcome = SecretaryClosureOutcome.None;
                return false;
        }
    }

    /// <summary>
    /// Проверка актуальности открытых предложений: модель решает, покрыто ли
    /// предложение уже существующей задачей-кандидатом (дубль/замещение) или
    /// оно ещё актуально.
    /// <para>
    /// Бросить может только ОТМЕНА (<see cref="OperationCanceledException"/>) —
    /// упавший вызов модели или сломанный JSON → <c>null</c> + диагностика.
    /// null = «без вердиктов по пакету», [] = модель разобрала пакет и
    /// распознанных вердиктов нет.
    /// </para>
    /// </summary>
    public async Task<IReadOnlyList<SecretaryStalenessVerdict>?> ClassifyStalenessAsync(
        SecretaryStalenessRequest request,
        CancellationToken ct = default)
    {
        // With nothing to check, the result is [] without a model call. That is not null, so the
        // caller does not take it as a failed batch.
        if (request == null || request.Proposals == null || request.Proposals.Count == 0)
            return Array.Empty<SecretaryStalenessVerdict>();

        // This build logs truncation. SelectSubmittableProposals later rebuilds the same prompt
        // without logging.
        var prompt = BuildStalenessPrompt(request);

        string raw;
        try
        {
            raw = await _router.GenerateWithFallbackAsync(
                Role,
                prompt,
                StalenessSystemPrompt,
                _claudeOneShot == null ? null : () => _claudeOneShot(prompt, StalenessSystemPrompt, ct),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw; // таймаут/остановка — пусть решает вызывающий сервис
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"staleness model call failed for chat {request.ChatId}: {ex.Message}");
            // Null is how this method reports "no verdicts for this batch". It differs from [],
            // which means the reply was parsed and nothing was recognised.
            return null;
        }

        // May also return null when the reply holds no array or the JSON cannot be parsed.
        return ParseStaleness(raw, request);
    }

    /// <summary>
    /// The per-proposal threshold this prompt mentions is printed from Proposal.Confidence by the
    /// builder. ParseStaleness does not compare against it; it passes the clamped confidence
    /// through to the caller.
    /// </summary>
    internal const string StalenessSystemPrompt =
        "Ты — СЕКРЕТАРЬ проекта в режиме проверки АКТУАЛЬНОСТИ предложений. Тебе дают список ещё не разобранных\n" +
        "backlog-ПРЕДЛОЖЕНИЙ (каждое со своим id и полным текстом долга) и, для каждого, несколько СУЩЕСТВУЮЩИХ\n" +
        "задач-кандидатов (каждая со своим id и полным текстом), которые лексически похожи на предложение.\n\n" +
        "Твоя работа — по каждому предложению решить ровно одно:\n" +
        "- \"duplicate\" — существующая задача-кандидат УЖЕ покрывает это предложение (это дубль);\n" +
        "- \"superseded\" — существующая задача-кандидат ЗАМЕЩАЕТ это предложение (она шире/новее и включает его);\n" +
        "- \"still-relevant\" — ни один кандидат не покрывает предложение, оно ещё актуально.\n\n" +
        "Правила:\n" +
        "- для \"duplicate\"/\"superseded\" ОБЯЗАТЕЛЬНО назови taskId — и ТОЛЬКО из списка кандидатов ЭТОГО предложения;\n" +
        "  выдуманный или чужой id — запрещён;\n" +
        "- если сомневаешься — верни \"still-relevant\". Лишнее «актуально» безопаснее ошибочного снятия;\n" +
        "- у КАЖДОГО предложения указана «ТРЕБУЕМАЯ УВЕРЕННОСТЬ ДЛЯ СНЯТИЯ» — это планка, с которой долг был\n" +
        "  записан. Вердикт \"duplicate\"/\"superseded\" с confidence НИЖЕ неё будет отклонён, и предложение\n" +
        "  останется жить. Ставь confidence ЧЕСТНО: не завышай ради снятия, но и не занижай вердикт, в котором\n" +
        "  уверен, — если доказательство слабее планки, прямо верни \"still-relevant\";\n" +
        "- reason обязателен и должен быть коротким и по делу.\n\n" +
        "Верни ТОЛЬКО JSON-массив, без пояснений и markdown. По одному элементу на предложение:\n" +
        "[\n" +
        "  {\n" +
        "    \"findingId\": \"<id предложения из списка>\",\n" +
        "    \"verdict\": \"duplicate\" | \"superseded\" | \"still-relevant\",\n" +
        "    \"taskId\": \"<id задачи-кандидата этого предложения; для still-relevant не нужен>\",\n" +
        "    \"confidence\": 0.0..1.0,\n" +
        "    \"reason\": \"коротко: почему дубль/замещение/актуально\"\n" +
        "  }\n" +
        "]";

    /// <summary>Собирает промпт проверки актуальности — дельта не нужна
    /// (проверяем предложения против задач проекта, не против переписки).</summary>
    internal static string BuildStalenessPrompt(SecretaryStalenessRequest request) =>
        BuildStalenessPromptCore(request, includedFindingIds: null, log: true);

    /// <summary>
    /// Проверяемые предложения пакета — ровно те, что попадают в промпт (тот же
    /// код с теми же потолками, что и построение). Парсер принимает вердикт
    /// только по предложениям из этого множества.
    /// </summary>
    internal static IReadOnlyList<string> SelectSubmittableProposals(SecretaryStalenessRequest request)
    {
        // The guard lets the parser call this with a request that has no proposals and get an
        // empty domain back.
        if (request == null || request.Proposals == null || request.Proposals.Count == 0)
            return Array.Empty<string>();

        var included = new List<string>();
        // Runs the builder only to fill the list. The prompt string is discarded, and log is false
        // so truncation is not reported twice.
        BuildStalenessPromptCore(request, included, log: false);
        return included;
    }

    /// <summary>
    /// Walks proposals in order. It skips any without an id, marked StandDown, or without
    /// candidates, and stops at the 8-proposal cap or when the char budget would be exceeded. The
    /// first proposal and the first candidate of each proposal are admitted whatever the budget.
    /// Example: after two proposals totalChars is 22000, and a third debt of 3000 chars gives 25000
    /// &gt; 24000, so the loop stops and the third is neither printed nor recorded.
    /// </summary>
    private static string BuildStalenessPromptCore(
        SecretaryStalenessRequest request,
        List<string>? includedFindingIds,
        bool log)
    {
        var sb = new StringBuilder();
        sb.AppendLine("=== ПРЕДЛОЖЕНИЯ НА ПРОВЕРКУ АКТУАЛЬНОСТИ ===");

        int totalChars = 0;
        bool truncated = false;
        // Set when a candidate overflows the budget. That break only leaves the inner loop, so
        // this flag carries it to the outer one.
        bool breakOuter = false;
        int kept = 0;
        foreach (var item in request.Proposals)
        {
            // Skipped items do not count toward kept, so they never use up the 8 proposal slots.
            if (item == null || item.Proposal == null || string.IsNullOrEmpty(item.Proposal.Id)) continue;
            if (item.StandDown || item.Candidates == null || item.Candidates.Count == 0) continue;
            // Truncation is flagged only when a ninth eligible proposal actually exists.
            // Ineligible items after the eighth never reach this check.
            if (kept >= MaxStalenessProposals) { truncated = true; break; }

            var debtText = StripStalenessFences((item.Proposal.DebtText ?? "").Trim());
            if (debtText.Length > MaxStalenessDebtChars)
            {
                debtText = ClipChars(debtText, MaxStalenessDebtChars);
                truncated = true;
            }
            // Requiring kept > 0 guarantees at least one proposal per batch, so a large first debt
            // cannot leave the prompt empty.
            if (kept > 0 && totalChars + debtText.Length > MaxStalenessPromptChars)
            {
                truncated = true;
                breakOuter = true;
                break; // разрез только после полного предложения
            }
            kept++;
            // The id is recorded only after every check passes, so the parser's accepted domain
            // equals exactly the proposals printed.
            includedFindingIds?.Add(item.Proposal.Id);

            sb.AppendLine($"--- ПРЕДЛОЖЕНИЕ id={item.Proposal.Id} ---");
            // Invariant culture and "0.###" print 0.75 as "0.75", never "0,75", and 0.12345 as
            // "0.123".
            sb.AppendLine($"ТРЕБУЕМАЯ УВЕРЕННОСТЬ ДЛЯ СНЯТИЯ: {item.Proposal.Confidence.ToString("0.###", CultureInfo.InvariantCulture)}");
            sb.AppendLine($"ТЕКСТ ДОЛГА: {debtText}");
            totalChars += debtText.Length;

            sb.AppendLine("КАНДИДАТЫ (существующие задачи, которые могут это перекрывать):");
            // Counts only candidates actually printed. Candidates with an empty TaskId do not use
            // up the six slots.
            int c = 0;
            foreach (var cand in item.Candidates)
            {
                if (cand == null || string.IsNullOrEmpty(cand.TaskId)) continue;
                if (c >= MaxStalenessCandidatesPerProposal) { truncated = true; break; }

                var candText = StripStalenessFences((cand.RawIdea ?? "").Trim());
                if (candText.Length > MaxStalenessCandidateChars)
                {
                    candText = ClipChars(candText, MaxStalenessCandidateChars);
                    truncated = true;
                }
                // c > 0 keeps the first candidate even past the budget, so an admitted proposal
                // always shows at least one candidate.
                if (c > 0 && totalChars + candText.Length > MaxStalenessPromptChars)
                {
                    truncated = true;
                    breakOuter = true;
                    break;
                }
                c++;
                // Candidate lines start with "* task=", which is why StripStalenessFences removes
                // that pattern from inserted texts.
                sb.AppendLine($"  * task={cand.TaskId}: {candText}");
                totalChars += candText.Length;
            }
            sb.AppendLine();
            // A candidate overflow ends the whole listing. The current proposal stays included,
            // possibly with fewer candidates, and no later proposal follows.
            if (breakOuter) break;
        }
        sb.AppendLine("=== КОНЕЦ ПРЕДЛОЖЕНИЙ ===");
        // Truncation is logged only on the real build, not on the selection rerun.
        if (truncated && log)
            CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"staleness prompt truncated (proposals kept={kept}, chars={totalChars}) chat={request.ChatId}");
        return sb.ToString();
    }

    /// <summary>
    /// Вердикты проверки актуальности. null = ответ модели не разобран (нет
    /// JSON-массива или сломанный JSON). Принимаются только вердикты по
    /// предложениям, реально вошедшим в промпт, и только со ссылкой на
    /// кандидатов этого же предложения.
    /// </summary>
    internal static IReadOnlyList<SecretaryStalenessVerdict>? ParseStaleness(string raw, SecretaryStalenessRequest request)
    {
        var json = ExtractJsonArray(raw);
        // No bracketed array in the reply yields null, not [], so the caller treats the batch as
        // unanswered.
        if (json == null) return null;

        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException ex)
        {
            CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"unparseable staleness JSON ({ex.Message})");
            return null;
        }

        // Допустимый домен — предложения, реально вошедшие в промпт, и их кандидаты.
        var submittableIds = new HashSet<string>(SelectSubmittableProposals(request), StringComparer.Ordinal);
        // Maps each submittable proposal to the task ids of its candidates. The set is built from
        // the proposal's full candidate list, including any that the per-proposal cap or the
        // budget left out of the prompt.
        var candidatesByFindingId = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        foreach (var item in request.Proposals)
        {
            // The same eligibility filter as the builder, plus membership in the submittable set,
            // so only printed proposals gain an entry.
            if (item?.Proposal == null || string.IsNullOrEmpty(item.Proposal.Id) || item.StandDown
                || item.Candidates == null || !submittableIds.Contains(item.Proposal.Id)) continue;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var cand in item.Candidates)
                if (cand != null && !string.IsNullOrEmpty(cand.TaskId)) ids.Add(cand.TaskId);
            candidatesByFindingId[item.Proposal.Id] = ids;
        }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return null;

            var result = new List<SecretaryStalenessVerdict>();
            foreach (JsonElement el in root.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;

                string? findingIdRaw = GetString(el, "findingId")?.Trim();
                if (string.IsNullOrEmpty(findingIdRaw)) continue;
                // The lookup both checks the findingId and yields the allowed task ids for the
                // taskId check below.
                if (!candidatesByFindingId.TryGetValue(findingIdRaw, out var knownCandidates)) continue; // не наше предложение/за бюджетом/нет кандидатов

                // An unrecognised verdict word drops the element. The out value from the mapper is
                // never used in that case.
                if (!TryMapStalenessDisposition(GetString(el, "verdict"), out var disposition))
                    continue;

                var reason = GetString(el, "reason")?.Trim();
                if (string.IsNullOrWhiteSpace(reason)) continue; // вердикты без reason не принимаются
                // Unlike a missing reason, an overly long one is kept after clipping, with a log
                // line giving its original length.
                if (reason.Length > MaxStalenessReasonChars)
                {
                    CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"staleness reason clipped to {MaxStalenessReasonChars} chars " + $"(was {reason.Length}) finding={findingIdRaw}");
                    reason = ClipChars(reason, MaxStalenessReasonChars);
                }

                // Clamped the same way as the other parsers: a missing value becomes 0.0, and
                // out-of-range values are pinned to 0..1.
                double confidence = Math.Clamp(GetDouble(el, "confidence"), 0.0, 1.0);

                if (disposition == SecretaryStalenessDisposition.StillRelevant)
                {
                    // taskId для still-relevant не нужен и игнорируется.
                    result.Add(new SecretaryStalenessVerdict(
                        findingIdRaw,
                        disposition,
                        null,
                        confidence,
                        reason));
                    continue;
                }

                // A duplicate or superseded verdict without a taskId is dropped, because it would
                // have no anchor.
                string? taskIdRaw = GetString(el, "taskId")?.Trim();
                if (string.IsNullOrEmpty(taskIdRaw)) continue;
                // Выдуманный taskId не принимается: якорь — только кандидаты ЭТОГО предложения.
                if (!knownCandidates.Contains(taskIdRaw)) continue;

                // Verdicts are not merged per finding. Several elements for one proposal each
                // produce a verdict.
                result.Add(new SecretaryStalenessVerdict(
                    findingIdRaw,
                    disposition,
                    taskIdRaw,
                    confidence,
                    reason));
            }
            return result;
        }
    }

    /// <summary>
    /// Accepts the hyphenated, joined and "-by"/"-of" spellings after trimming and lowercasing. The
    /// default value goes with false and is ignored by the caller.
    /// </summary>
    private static bool TryMapStalenessDisposition(string? s, out SecretaryStalenessDisposition disposition)
    {
        switch (s?.Trim().ToLowerInvariant())
        {
            case "still-relevant":
            case "stillrelevant":
            case "relevant":
                disposition = SecretaryStalenessDisposition.StillRelevant;
                return true;
            case "duplicate":
            case "duplicate-of":
            case "duplicateof":
                disposition = SecretaryStalenessDisposition.Duplicate;
                return true;
            case "superseded-by":
            case "supersededby":
            case "superseded":
                disposition = SecretaryStalenessDisposition.Superseded;
                return true;
            default:
                disposition = SecretaryStalenessDisposition.StillRelevant;
                return false;
        }
    }

    /// <summary>
    /// Lookup failures of any kind become null and a log line, so a missing role prompt never stops
    /// classification.
    /// </summary>
    private string? SafeGetPrompt()
    {
        try { return _rolePrompts.GetPrompt(Role); }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"secretary role prompt unavailable: {ex.Message}");
            return null; // роутер подставит свою каноническую подсказку
        }
    }

    /// <summary>
    /// Replaces any run of two or more '=' around a word starting with ДЕЛЬТ, optionally preceded
    /// by КОНЕЦ, with a placeholder. Quoted text therefore cannot close or reopen the delta
    /// section.
    /// </summary>
    private static string StripDeltaFences(string text) => DeltaFenceLike.Replace(text, "[разделитель дельты вырезан]");

    /// <summary>
    /// Open-work lines get delta-marker stripping first, then "== …СПИС… ==" style list markers are
    /// replaced.
    /// </summary>
    private static string StripOpenWorkFences(string text) => ListFenceLike.Replace(StripDeltaFences(text), "[разделитель списка вырезан]");

    /// <summary>
    /// Delta markers go first, then dash-framed "finished" headers and whole lines that carry them,
    /// then lines beginning with "ЗАВЕРШЕНО:", so a message cannot imitate the finished-work
    /// heading of the open-work section.
    /// </summary>
    private static string StripProseFences(string text) =>
        FinishedLineLike.Replace(
            FinishedHeaderLike.Replace(StripDeltaFences(text), "[разделитель завершённых вырезан]"),
            "[разделитель завершённых вырезан]");

    /// <summary>
    /// Removes delta markers plus the three shapes the staleness builder itself emits: the "==
    /// ПРЕДЛОЖЕНИ… ==" section lines, "--- ПРЕДЛОЖЕНИЕ id=" separators and "* task=" candidate
    /// lines.
    /// </summary>
    private static string StripStalenessFences(string text) =>
        CandidateLineLike.Replace(
            ProposalSeparatorLike.Replace(
                ProposalFenceLike.Replace(StripDeltaFences(text), "[разделитель предложений вырезан]"),
                "[разделитель предложений вырезан]"),
            "[разделитель предложений вырезан]");

    /// <summary>Усекает строку до <paramref name="max"/> символов, не рассекая
    /// суррогатную пару.</summary>
    internal static string ClipChars(string text, int max)
    {
        // A zero or negative max yields an empty string, not an exception.
        if (max <= 0) return "";
        if (text.Length <= max) return text;
        // If the last kept char is a high surrogate, the cut moves one earlier. Example: "ab😀"
        // (length 4) with max 3 ends at index 2 and returns "ab", so the result can be max − 1
        // chars.
        int end = char.IsHighSurrogate(text[max - 1]) ? max - 1 : max;
        return text.Substring(0, end);
    }

    /// <summary>
    /// Same prompt with no open-work section.
    /// </summary>
    internal static string BuildPrompt(SecretaryClassifyRequest request) =>
        BuildPrompt(request, Array.Empty<string>());

    internal static string BuildPrompt(SecretaryClassifyRequest request, IReadOnlyList<string> openWork)
    {
        var sb = new StringBuilder();
        if (openWork != null && openWork.Count > 0)
        {
            // The heading depends on whether the first line equals this exact marker text from the
            // provider. That line is still printed below, because StripOpenWorkFences leaves
            // dash-framed lines alone.
            sb.AppendLine(string.Equals(openWork[0], "── НЕДАВНО ЗАВЕРШЕНО (НЕ предлагать повторно) ──", StringComparison.Ordinal)
                ? "=== УЖЕ ЕСТЬ В ПРОЕКТЕ (не заводи дубли) ==="
                : "=== УЖЕ ОТКРЫТО В ПРОЕКТЕ (не заводи дубли) ===");
            foreach (var line in openWork)
            {
                // Null lines are skipped, but a list of only nulls still prints the heading and
                // end marker.
                if (line != null) sb.AppendLine(StripOpenWorkFences(line));
            }
            sb.AppendLine("=== КОНЕЦ СПИСКА ===");
            sb.AppendLine();
        }
        sb.AppendLine("Ниже — новая ДЕЛЬТА рабочего чата (только новые сообщения с прошлого прохода).");
        sb.AppendLine("Найди в ней долги и верни строгий JSON-массив по правилам роли. Если долгов нет — верни [].");
        sb.AppendLine();
        sb.AppendLine("=== ДЕЛЬТА ===");
        foreach (var msg in request.Messages)
        {
            if (msg == null) continue;
            if (msg.Role != MessageRole.User && msg.Role != MessageRole.Assistant) continue;
            if (string.IsNullOrWhiteSpace(msg.Text)) continue;
            var who = msg.Role == MessageRole.User ? "МЕНЕДЖЕР" : "АССИСТЕНТ";
            // Delta messages pass through StripProseFences, the widest cleanup of the three used
            // for the open-work, finished and delta sections.
            sb.Append('[').Append(who).Append("] ").AppendLine(StripProseFences(msg.Text.Trim()));
        }
        sb.AppendLine("=== КОНЕЦ ДЕЛЬТЫ ===");
        return sb.ToString();
    }

    /// <summary>
    /// Turns the detection reply into findings. Any element without a known type or a non-blank
    /// debtText is dropped, and the rest are stamped with the request's chat and sequence range.
    /// </summary>
    internal static IReadOnlyList<SecretaryFinding> ParseFindings(string raw, SecretaryClassifyRequest request)
    {
        var json = ExtractJsonArray(raw);
        if (json == null) return Array.Empty<SecretaryFinding>();

        JsonDocument doc;
        try { doc = JsonDocument.Parse(json); }
        catch (JsonException ex)
        {
            CoreDiagnostics.Log("SECRETARY_CLASSIFY", $"unparseable JSON ({ex.Message})");
            return Array.Empty<SecretaryFinding>();
        }

        using (doc)
        {
            JsonElement root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Array)
                return Array.Empty<SecretaryFinding>();

            var result = new List<SecretaryFinding>();
            foreach (JsonElement el in root.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                if (!TryMapType(GetString(el, "type"), out var type)) continue;

                var debtText = GetString(el, "debtText")?.Trim();
                if (string.IsNullOrWhiteSpace(debtText)) continue;

                // Read raw here and clamped to 0..1 when the finding is built. A missing value
                // becomes 0.0.
                double confidence = GetDouble(el, "confidence");
                var dedupKey = GetString(el, "dedupKey")?.Trim();
                // A missing key is derived from the debt text, so every finding carries a
                // non-empty DedupKey.
                if (string.IsNullOrEmpty(dedupKey))
                    dedupKey = DeriveDedupKey(debtText);

                var finding = new SecretaryFinding
                {
                    ChatId = request.ChatId,
                    FromSeq = request.FromSeq,
                    ToSeq = request.ToSeq,
                    Type = type,
                    DebtText = debtText,
                    Confidence = Math.Clamp(confidence, 0.0, 1.0),
                    DedupKey = dedupKey,
                };

                // Precondition fields are filled only for deferred commitments. Findings of other
                // types leave them at their defaults.
                if (type == SecretaryDebtType.DeferredCommitment)
                {
                    // A missing or unknown kind maps to Manual.
                    var kind = MapPreconditionKind(GetString(el, "preconditionKind"));
                    var preconditionRef = GetString(el, "preconditionRef")?.Trim();
                    // Предусловие со ссылкой без самой ссылки сводится к ручному.
                    if ((kind == SecretaryPreconditionKind.BacklogDone || kind == SecretaryPreconditionKind.TodoClosed)
                        && string.IsNullOrEmpty(preconditionRef))
                    {
                        kind = SecretaryPreconditionKind.Manual;
                        preconditionRef = null;
                    }
                    finding.PreconditionKind = kind;
                    // An empty ref is stored as null, so only a non-empty ref ever reaches the
                    // finding.
                    finding.PreconditionRef = string.IsNullOrEmpty(preconditionRef) ? null : preconditionRef;
                }

                if (type == SecretaryDebtType.UserTodo)
                {
                    var retirementSignal = GetStringLoose(el, "retirementSignal")?.Trim();
                    finding.RetirementSignal = string.IsNullOrEmpty(retirementSignal) ? null : retirementSignal;
                }

                result.Add(finding);
            }
            return result;
        }
    }

    /// <summary>
    /// If a ``` fence is followed by a newline and a second fence, the text between them is taken
    /// first. The array is then cut from the first '[' to the last ']'. Example:
    /// "Here:\n```json\n[{…}]\n```" yields "[{…}]".
    /// </summary>
    private static string? ExtractJsonArray(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var body = raw.Trim();
        var fence = body.IndexOf("```", StringComparison.Ordinal);
        if (fence >= 0)
        {
            var nl = body.IndexOf('\n', fence);
            if (nl >= 0)
            {
                var end = body.IndexOf("```", nl, StringComparison.Ordinal);
                // Without a closing fence the body stays whole, and the bracket search runs over
                // all of it.
                if (end > nl) body = body.Substring(nl + 1, end - nl - 1);
            }
        }
        var start = body.IndexOf('[');
        var last = body.LastIndexOf(']');
        // A reply with no '[' or no ']' after it counts as "no array". Callers read that as an
        // empty result, or as null for staleness.
        if (start < 0 || last < start) return null;
        return body.Substring(start, last - start + 1);
    }

    /// <summary>
    /// The default value goes with false, so an unrecognised type never becomes a UserTodo finding.
    /// </summary>
    private static bool TryMapType(string? s, out SecretaryDebtType type)
    {
        switch (s?.Trim().ToLowerInvariant())
        {
            case "user-todo":
            case "usertodo":
                type = SecretaryDebtType.UserTodo; return true;
            case "backlog":
                type = SecretaryDebtType.Backlog; return true;
            case "answer-draft":
            case "answerdraft":
                type = SecretaryDebtType.AnswerDraft; return true;
            case "deferred-commitment":
            case "deferredcommitment":
                type = SecretaryDebtType.DeferredCommitment; return true;
            default:
                type = SecretaryDebtType.UserTodo; return false;
        }
    }

    /// <summary>
    /// Null and unknown text both fall back to Manual, the kind that needs no reference.
    /// </summary>
    private static SecretaryPreconditionKind MapPreconditionKind(string? s)
    {
        switch (s?.Trim().ToLowerInvariant())
        {
            case "backlogdone":
            case "backlog-done":
                return SecretaryPreconditionKind.BacklogDone;
            case "todoclosed":
            case "todo-closed":
                return SecretaryPreconditionKind.TodoClosed;
            default:
                return SecretaryPreconditionKind.Manual;
        }
    }

    /// <summary>
    /// A property of any non-string kind, such as a number or null, reads as missing.
    /// </summary>
    private static string? GetString(JsonElement obj, string name)
    {
        if (!obj.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
            return null;
        return value.GetString();
    }

    /// <summary>Как <see cref="GetString"/>, но при отсутствии точного имени
    /// ищет свойство без учёта регистра, дефисов и подчёркиваний.</summary>
    private static string? GetStringLoose(JsonElement obj, string name)
    {
        // Checks the exact name first, then the first property whose name matches loosely and
        // whose value is a string.
        if (obj.ValueKind != JsonValueKind.Object) return null;
        if (obj.TryGetProperty(name, out var exact) && exact.ValueKind == JsonValueKind.String)
            return exact.GetString();

        foreach (var prop in obj.EnumerateObject())
        {
            if (NameMatchesLoosely(prop.Name, name) && prop.Value.ValueKind == JsonValueKind.String)
                return prop.Value.GetString();
        }
        return null;
    }

    /// <summary>
    /// Skips '-' and '_' only in the candidate name and compares the rest case-insensitively.
    /// Example: "Retirement_Signal" matches "retirementSignal", while "retirementSignals" fails
    /// because extra letters remain.
    /// </summary>
    private static bool NameMatchesLoosely(string candidate, string canonical)
    {
        int i = 0;
        int j = 0;
        while (i < candidate.Length && j < canonical.Length)
        {
            char ch = candidate[i];
            if (ch == '-' || ch == '_')
            {
                i++;
                continue;
            }
            if (char.ToLowerInvariant(ch) != char.ToLowerInvariant(canonical[j]))
                return false;
            i++;
            j++;
        }
        // Trailing separators are allowed, so "retirementSignal_" still matches.
        while (i < candidate.Length && (candidate[i] == '-' || candidate[i] == '_'))
            i++;
        return i == candidate.Length && j == canonical.Length;
    }

    private static double GetDouble(JsonElement obj, string name)
    {
        // A missing property reads as 0.0, which the callers then clamp.
        if (!obj.TryGetProperty(name, out var value)) return 0.0;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out var number))
            return number;
        // A numeric string such as "0.9" is accepted, parsed with invariant culture so the decimal
        // point is always '.'.
        if (value.ValueKind == JsonValueKind.String
            && double.TryParse(value.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
            return parsed;
        return 0.0;
    }

    /// <summary>Ключ дедупликации из первых слов текста долга
    /// (до 8 слов и 48 символов), если модель его не дала.</summary>
    private static string DeriveDedupKey(string debtText)
    {
        // Lowercases the text, keeps letters and digits, and writes one '-' after each word. It
        // stops after 8 words or 48 chars, possibly mid-word. Example: "Fix login bug, please!"
        // gives "fix-login-bug-please-", trimmed to "fix-login-bug-please".
        var sb = new StringBuilder(48);
        int words = 0;
        bool inWord = false;
        foreach (char ch in debtText.ToLowerInvariant())
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
                inWord = true;
            }
            else if (inWord)
            {
                // The eighth word's end breaks before its '-' is added, so at most 8 words appear.
                if (++words >= 8) break;
                sb.Append('-');
                inWord = false;
            }
            if (sb.Length >= 48) break;
        }
        var key = sb.ToString().Trim('-');
        // Text with no letters or digits yields the fixed key "debt", so such debts share one key.
        return string.IsNullOrEmpty(key) ? "debt" : key;
    }

    /// <summary>
    /// Matches the "=== ДЕЛЬТА ===" and "=== КОНЕЦ ДЕЛЬТЫ ===" markers, and variants with other
    /// endings, case and spacing.
    /// </summary>
    private static readonly Regex DeltaFenceLike = new Regex(
        "={2,}[ \\t]*(?:КОНЕЦ[ \\t]+)?ДЕЛЬТ\\w*[ \\t]*={2,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the open-work list markers, such as "=== КОНЕЦ СПИСКА ===", in the same way.
    /// </summary>
    private static readonly Regex ListFenceLike = new Regex(
        "={2,}[ \\t]*(?:КОНЕЦ[ \\t]+)?СПИС\\w*[ \\t]*={2,}",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// First branch matches dash- or box-line-framed "finished" headers inline. The second, with
    /// Multiline, removes from a leading dash run to the end of any line that mentions ЗАВЕРШЕН or
    /// ЗАВЕРШЁН.
    /// </summary>
    private static readonly Regex FinishedHeaderLike = new Regex(
        "[─\\-]{2,}[ \\t]*(?:КОНЕЦ[ \\t]+)?ЗАВЕРШ[ЕЁ]Н\\w*[ \\t]*[─\\-]{2,}|^[ \\t]*[─\\-]{2,}[^\\r\\n]*ЗАВЕРШ[ЕЁ]Н\\w*[^\\r\\n]*",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches only the "ЗАВЕРШЕНО:" prefix at a line start, and that prefix alone is replaced.
    /// </summary>
    private static readonly Regex FinishedLineLike = new Regex(
        "^[ \\t]*ЗАВЕРШ[ЕЁ]НО[ \\t]*:",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Covers the proposal section markers inline and, via the second branch, any line starting
    /// with '=' runs that mentions ПРЕДЛОЖЕНИ.
    /// </summary>
    private static readonly Regex ProposalFenceLike = new Regex(
        "={2,}[ \\t]*(?:КОНЕЦ[ \\t]+)?ПРЕДЛОЖЕНИ\\w*[ \\t]*={2,}|^[ \\t]*={2,}[^\\r\\n]*ПРЕДЛОЖЕНИ\\w*[^\\r\\n]*",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the separator prefix the builder prints before each proposal id.
    /// </summary>
    private static readonly Regex ProposalSeparatorLike = new Regex(
        "-{2,}[ \\t]*ПРЕДЛОЖЕНИ\\w*[ \\t]+id[ \\t]*=",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the "* task=" prefix at line starts, so candidate text cannot add a line that looks
    /// like an extra candidate.
    /// </summary>
    private static readonly Regex CandidateLineLike = new Regex(
        "^[ \\t]*\\*[ \\t]*task[ \\t]*=",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
