using System.Security.Cryptography;
using System.Text;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// Materializes pass findings (a chat's incomplete tasks — user-promised todos and backlog
/// proposals) into the existing project stores: todos under a per-project secretary tab, or
/// backlog proposals. No new task store — a secretary todo/proposal is an ordinary item with
/// `CreatedBy="secretary"`.
/// - user-todo = a durable follow-up to a USER owner action the secretary cannot perform.
///   Materializes as a todo on tab `secretary-<hash of project>`, `CreatedBy="secretary"`, only
///   with a retirement signal and a confidence at or above the configured minimum.
/// - backlog = work that belongs in the backlog, proposed as a backlog feature flagged NeedsTriage.
/// Other finding types are not materialized here.
public sealed class SecretaryDebtWriter
{
    public const string SecretaryAuthor = "secretary";

    private const string LogTag = "SECRETARY_WRITER";

    /// Per-proposal cap on the candidates handed to the decider, plus a ceiling on their total
    /// raw-idea text.
    public const int MaxCandidatesPerProposal = 6;
    public const int MaxCandidateTextChars = 12_000;

    /// Only completed features closed within this window count as candidates.
    public static readonly TimeSpan ClosedTaskWindow = TimeSpan.FromDays(30);

    /// Commit/push actions are personal cadence that the secretary cannot verify — candidates for
    /// silent discard at materialization, never todos and never user notification.
    /// Detection is a deliberately conservative, fully normalised vocabulary: an approved commit/
    /// push verb followed by a VCS object, or by a direction marker leading to a git target.
    /// The verb must start the normalised form (a dedup key or the opening words of the text),
    /// after at most a few lead-in words. Substrings never match and a negated imperative
    /// ("not commit", "don't push") is not a chore.
    private static class CommitChoreVocabulary
    {
        /// Clause boundary marker in normalised word lists.
        private const string ClauseEnd = "<clause-end>";

        /// <summary>
        /// MaxLeadingWords bounds the object scan to five words after the verb, and
        /// MaxSecondRuleWords the git-tail scan to seven. MaxTargetWords is the distance from a
        /// direction marker to its target, three words. ScanWords caps both word lists at 15
        /// entries, clause-end markers included.
        /// </summary>
        private const int MaxLeadInWords = 3;
        private const int MaxLeadingWords = 6;
        private const int MaxTargetWords = 3;
        private const int MaxSecondRuleWords = 8;
        private const int SecondRuleLastIndex = 14;
        private const int ObjectRuleLastIndex = 13;
        private const int ScanWords = 15;

        private static readonly string[] EnglishVerbs = { "commit", "push", "merge" };

        private static readonly string[] RussianVerbs =
        {
            "закоммитить", "закоммить", "коммитнуть", "запушить", "пушнуть", "замержить", "смержить"
        };

        /// <summary>
        /// "to", "в", "во" and "на" are fillers as well as direction markers. They can be skipped
        /// between verb and object and between a marker and its target.
        /// </summary>
        private static readonly string[] Fillers =
        {
            "the", "these", "this", "those", "current", "my", "our", "all", "to", "into", "up",
            "эти", "этот", "эту", "эта", "это", "все", "всё", "свои", "свой", "мои", "наши",
            "текущие", "текущий", "текущую",
            "в", "во", "на"
        };

        /// Words that name a version-control object — a verb followed within a few words by
        /// one (optionally after skipping <see cref="Fillers"/>) is a chore.
        private static readonly string[] ChoreObjects =
        {
            "edits", "edit", "changes", "change", "diff", "diffs", "work",
            "branch", "branches", "commits", "code", "fixes", "main", "master",
            "правки", "правку", "изменения", "изменение", "дифф", "диф",
            "ветку", "ветка", "ветки", "код", "коммиты", "коммит", "мейн", "мастер"
        };

        /// Words that may legally precede the verb: polite/negated lead-ins.
        private static readonly string[] LeadIns =
        {
            "не", "надо", "нужно", "забыть", "осталось", "обязательно",
            "потом", "ещё", "еще",
            "don", "do", "not", "please", "need", "needs", "must", "should", "remember", "forget",
            "to"
        };

        /// Negation tokens: a verb preceded by one is a prohibition, not a command
        /// ("не коммить", "don't push", "not to merge").
        private static readonly string[] Negations = { "не", "not", "don" };

        /// "не забыть/don't forget" after a negation does not prohibit — it remains a todo.
        private static readonly string[] ForgetIdiom = { "забыть", "forget", "remember" };

        /// Direct scope markers: source/compare/post-dependency detail, not a git destination.
        /// Deliberately excludes the direction "в"/"во"/"into".
        private static readonly string[] ScopeTerminators =
        {
            "in", "from", "for", "on", "after", "before", "из", "для", "по", "после", "перед"
        };

        /// English destination markers with explicit direction.
        private static readonly string[] DestinationTerminators = { "to", "into", "onto" };

        /// Ambiguous direction markers. Treated as git destinations only when they lead to a git
        /// target (after optional filler tokens).
        private static readonly string[] AmbiguousTerminators = { "в", "во", "на" };

        /// Direction markers searched for after the verb when no chore object follows it.
        private static readonly string[] DirectionTerminators = { "to", "into", "в", "во" };

        /// Clause separator tokens. A clause break after the verb ends the search for a git target.
        private static readonly string[] ClauseBreakers =
        {
            ClauseEnd, "и", "а", "но", "не", "and", "but", "not", "don",
            "или", "либо", "or", "потом", "затем", "далее", "then", "afterwards", "later", "when", "if",
            "while", "until", "because", "когда", "если", "пока", "чтобы", "который", "которая",
            "которое", "которые", "которую", "которых", "где", "which", "who", "whose", "where"
        };

        /// Other forms of the git verbs. One of them after the verb breaks the git-target tail.
        private static readonly string[] SecondVerbForms =
        {
            "заливаем", "заливаю", "зальём", "зальем", "залить", "залил", "залили", "заливать",
            "вливаем", "волью", "вольём", "вольем", "влить", "влил", "влили",
            "мержим", "мержу", "мержить", "замержим", "смержим", "замержил", "замержили", "смержил", "смержили",
            "пушим", "пушу", "пушить", "запушим", "запушил", "запушили",
            "коммитим", "коммичу", "коммитить", "закоммитим", "закоммичу", "закоммитил", "закоммитили",
            "залей", "залейте", "влей", "влейте", "замержи", "смержи", "замержите", "смержите", "запушь",
            "запуш", "запушьте", "закоммитьте", "коммить",
            "merged", "merges", "merging", "pushed", "pushing", "committed", "committing",
        };

        /// Known VCS/repository target vocabulary. No arbitrary tail word is sufficient: a
        /// direction marker must lead to one of these tokens.
        private static readonly string[] GitTargets =
        {
            "main", "master", "origin", "branch", "repo", "repository", "upstream", "trunk", "develop",
            "мейн", "мастер", "ветку", "ветка"
        };

        /// Multiword canonical idioms, matched on a word boundary inside a longer
        /// chore sentence ("ещё publish the diff после Council").
        private static readonly string[] Phrases =
        {
            "publish the diff", "publish the current diff",
            "залить в main", "влить в main", "залить в мейн", "влить в мейн", "залить diff",
            "влить diff", "залить текущий diff", "влить текущий diff", "залить текущий дифф",
            "влить текущий дифф"
        };

        private static readonly char[] Whitespace = { ' ', '\t', '\r', '\n', '\u00A0' };

        /// Punctuation that ends a clause in free text.
        private static readonly char[] ClauseMarks =
            { ',', ';', '.', '!', '?', '…', '—', '–' };

        internal static bool IsCommitChore(string dedupKey, string debtText)
        {
            // Non-breaking spaces become plain spaces first, because the phrases are matched with
            // literal spaces.
            string text = (debtText ?? "").Replace('\u00A0', ' ');
            // The dedup key is tried before the text; either one opening with a chore verb is
            // enough.
            if (LeadsWithChoreVerb(KeySegments(dedupKey))) return true;
            List<string> opening = OpeningWords(text);
            if (LeadsWithChoreVerb(opening)) return true;
            // Phrases are searched across the whole text, not just its first 15 words.
            string lowered = text.ToLowerInvariant();
            foreach (string phrase in Phrases)
                if (ContainsChorePhrase(lowered, phrase)) return true;
            return false;
        }

        private static bool LeadsWithChoreVerb(List<string> words)
        {
            if (words.Count == 0) return false;
            int verbIndex = 0;
            // At most three lead-ins are skipped, so the verb must sit at index 3 or earlier. A
            // clause-end marker is skipped like a lead-in, so "Please, push the changes" ([please,
            // <clause-end>, push, the, changes]) still reaches the verb at index 2. "please don't
            // forget to push" stops at "to" (index 3) and is not a chore.
            while (verbIndex < words.Count && verbIndex < MaxLeadInWords
                                           && (Array.IndexOf(LeadIns, words[verbIndex]) >= 0
                                               || words[verbIndex] == ClauseEnd))
                verbIndex++;
            if (verbIndex >= words.Count) return false;
            // A negation among the lead-ins makes the line a prohibition and rejects it, unless
            // the very next word is a forget idiom. "don't forget to push the changes" splits to
            // [don, forget, to, push, the, changes] and stays a chore. "не закоммитить правки" is
            // rejected. negationIndex + 1 never passes verbIndex, so the lookahead stays in range.
            for (int negationIndex = 0; negationIndex < verbIndex; negationIndex++)
                if (Array.IndexOf(Negations, words[negationIndex]) >= 0
                    && Array.IndexOf(ForgetIdiom, words[negationIndex + 1]) < 0) return false;
            // Only base verbs can open a chore. Inflected forms such as "pushed" or "коммить" are
            // listed in SecondVerbForms and never start one.
            if (Array.IndexOf(RussianVerbs, words[verbIndex]) < 0
                && Array.IndexOf(EnglishVerbs, words[verbIndex]) < 0) return false;
            // The object rule is tried first. Only when it fails does the wider git-target window
            // decide.
            if (ObjectScanIsChore(words, verbIndex)) return true;
            return GitTargetTailIsChore(words, verbIndex);
        }

        private static bool ObjectScanIsChore(List<string> words, int v)
        {
            // Looks at most five words past the verb, and only fillers may stand between verb and
            // object. "push to main" reaches "main" across the filler "to". Any other word ends
            // the object rule with false.
            int scanEnd = Math.Min(words.Count, v + MaxLeadingWords);
            for (int i = v + 1; i < scanEnd; i++)
            {
                if (Array.IndexOf(ChoreObjects, words[i]) >= 0)
                    return TerminatesChorePhrase(words, i);
                if (Array.IndexOf(Fillers, words[i]) < 0) return false;
            }
            return false;
        }

        /// Git-specific extension for a verb that is not immediately followed by a ChoreObject
        /// ("закоммитить изменения в main", "push my changes to origin"). Within a bounded window
        /// and before any clause break or second verb, a direction marker must lead to a git target.
        private static bool GitTargetTailIsChore(List<string> words, int v)
        {
            // Window of seven words past the verb. "закоммитить фикс в main" fails the object rule
            // because "фикс" is neither object nor filler. Here "фикс" is passed over until "в"
            // leads to the terminal target "main".
            int scanEnd = Math.Min(words.Count, v + MaxSecondRuleWords);
            for (int i = v + 1; i < scanEnd; i++)
            {
                // Clause breakers and second verb forms are checked before direction markers. So
                // "push and then merge into main" stops at "and" and is not a chore.
                if (Array.IndexOf(ClauseBreakers, words[i]) >= 0) return false;
                if (Array.IndexOf(RussianVerbs, words[i]) >= 0
                    || Array.IndexOf(EnglishVerbs, words[i]) >= 0
                    || Array.IndexOf(SecondVerbForms, words[i]) >= 0) return false;
                if (Array.IndexOf(DirectionTerminators, words[i]) < 0) continue;
                if (GitTargetTerminatesAfterDirection(words, i)) return true;
            }
            return false;
        }

        /// After a chore object: the end of the words or a scope marker makes a chore; a
        /// direction marker must lead to a git target; anything else does not.
        private static bool TerminatesChorePhrase(List<string> words, int objectAt)
        {
            int afterObject = objectAt + 1;
            // An object that ends the word list is a chore by itself ("commit the changes"). So is
            // one followed by a scope marker ("push the fixes after review").
            if (afterObject >= words.Count) { return true; }
            if (Array.IndexOf(ScopeTerminators, words[afterObject]) >= 0) { return true; }
            // Any other following word rejects the object match, and then GitTargetTailIsChore
            // still runs from the verb. "commit the changes to the docs" fails both rules, because
            // "docs" is neither a filler nor a git target.
            if (Array.IndexOf(DestinationTerminators, words[afterObject]) < 0
                && Array.IndexOf(AmbiguousTerminators, words[afterObject]) < 0) { return false; }
            return GitTargetTerminatesAfterDirection(words, afterObject);
        }

        /// The direction marker must be followed within 3 words, across fillers only, by a
        /// GitTarget, and that target must be terminal.
        private static bool GitTargetTerminatesAfterDirection(List<string> words, int dirAt)
        {
            // The target must appear within the three words after the marker, across fillers only.
            // "to the main" qualifies. "to staging main" does not.
            int gitAt = dirAt + 1;
            int end = Math.Min(words.Count, gitAt + MaxTargetWords);
            for (int i = gitAt; i < end; i++)
            {
                if (Array.IndexOf(GitTargets, words[i]) >= 0)
                {
                    // The first target found decides. It must be the last word, or be followed by
                    // a scope or ambiguous marker. "push to main tonight" fails because "tonight"
                    // follows "main".
                    return IsTerminalAfterGitTarget(i + 1 < words.Count ? words[i + 1] : null);
                }
                if (Array.IndexOf(Fillers, words[i]) < 0) return false;
            }
            return false;
        }

        /// A git target is terminal when nothing follows it, or a scope marker, or an ambiguous
        /// direction marker.
        private static bool IsTerminalAfterGitTarget(string? nextWord)
            => nextWord is null || Array.IndexOf(ScopeTerminators, nextWord) >= 0
               || Array.IndexOf(AmbiguousTerminators, nextWord) >= 0;

        private static List<string> KeySegments(string dedupKey)
        {
            List<string> words = new();
            // Dedup keys split on '-' only and carry no clause-end markers: "push-the-changes"
            // becomes [push, the, changes]. A null key gives an empty list, which
            // LeadsWithChoreVerb rejects.
            foreach (string word in (dedupKey ?? "").Trim().ToLowerInvariant()
                                                 .Split('-', StringSplitOptions.RemoveEmptyEntries))
            {
                words.Add(word);
                if (words.Count >= ScanWords) break;
            }
            return words;
        }

        /// The first words of free text, lowercased, up to 15 entries. Each whitespace run
        /// contributes its first letter sequence; a clause mark before that word (in the same run
        /// or left over from the previous run) inserts a clause-end marker. `.` inside a word is
        /// never a separator ("a.b").
        private static List<string> OpeningWords(string text)
        {
            List<string> words = new();
            bool pendingMark = false;
            // Each whitespace run contributes only its first letter sequence: "don't" yields
            // "don", "a.b" yields "a". Runs without letters (such as "—" or "2.") add no word but
            // can carry a clause mark forward.
            foreach (string run in text.Split(Whitespace, StringSplitOptions.RemoveEmptyEntries))
            {
                int start = 0;
                while (start < run.Length && !char.IsLetter(run[start])) start++;
                int wordStart = start;
                while (start < run.Length && char.IsLetter(run[start])) start++;
                if (wordStart >= start) // the run is pure mark/digit punctuation: a clause marker
                {
                    // OR, not overwrite: a letterless run without a mark leaves an earlier pending
                    // mark in place.
                    pendingMark |= HasClauseMark(run, 0, run.Length);
                    continue;
                }
                // A run's leading marks and a pending mark from the previous run both end the
                // preceding clause.
                if (pendingMark || HasClauseMark(run, 0, wordStart))
                {
                    // No marker is emitted before the first word, so leading punctuation never
                    // produces a leading clause-end.
                    if (words.Count > 0)
                    {
                        words.Add(ClauseEnd);
                        if (words.Count >= ScanWords) break;
                    }
                }
                words.Add(run[wordStart..start].ToLowerInvariant());
                if (words.Count >= ScanWords) break;
                // Overwritten rather than ORed, because any earlier pending mark was just consumed
                // by the marker added above.
                pendingMark = HasClauseMark(run, start, run.Length);
            }
            return words;
        }

        private static bool HasClauseMark(string raw, int from, int to)
        {
            // The '.' lookahead reads past `to`, so a dot at the edge of the range is judged by
            // the character after it. A run starting with ".NET" has no clause mark.
            for (int i = from; i < to; i++)
            {
                char c = raw[i];
                if (Array.IndexOf(ClauseMarks, c) < 0) continue;
                // A '.' followed by a letter or digit is inside an alias/path/file token
                // ("a.b", "a.b.c"), not a clause mark.
                if (c == '.' && i + 1 < raw.Length && char.IsLetterOrDigit(raw[i + 1])) continue;
                return true;
            }
            return false;
        }

        /// Boundary-aware scan for one phrase.
        private static bool ContainsChorePhrase(string lowerText, string phrase)
        {
            int start = 0;
            // Each attempt restarts one character after the previous hit. An occurrence glued to a
            // word ("republish the diff") does not hide a later, properly bounded one.
            while (start <= lowerText.Length - phrase.Length)
            {
                int found = lowerText.IndexOf(phrase, start, StringComparison.Ordinal);
                if (found < 0) return false;
                int end = found + phrase.Length;
                // Word characters are letters, digits and '_', so "залить в main_v2" does not
                // match "залить в main".
                bool boundaryBefore = found == 0 || !IsWordChar(lowerText[found - 1]);
                bool boundaryAfter = end == lowerText.Length || !IsWordChar(lowerText[end]);
                if (boundaryBefore && boundaryAfter && LeadingClauseIsClear(lowerText, found)
                    && TailTerminatesPhrase(lowerText, end)) return true;
                start = found + 1;
            }
            return false;
        }

        /// The phrase counts only when no clause mark and no clause-breaking word (including a
        /// negation) precedes it ("коммитить не стоит: залить в main").
        private static bool LeadingClauseIsClear(string lowerText, int at)
        {
            // A clause mark anywhere before the phrase disqualifies it, not only one in the same
            // sentence: "Done. publish the diff" is rejected.
            if (HasClauseMark(lowerText, 0, at)) return false;
            int cursor = 0;
            while (true)
            {
                (string? word, int end) = NextWord(lowerText, cursor);
                // Stops at the first word starting at or after the phrase. Only the words before
                // it are checked against ClauseBreakers.
                if (word is null || end - word.Length >= at) break;
                if (Array.IndexOf(ClauseBreakers, word) >= 0) return false;
                cursor = end;
            }
            return true;
        }

        /// The phrase must end the text, or be followed by a scope or ambiguous direction marker,
        /// or by an explicit destination marker that leads within 3 words (across fillers) to a
        /// terminal git target.
        private static bool TailTerminatesPhrase(string lowerText, int end)
        {
            (string?, int) first = NextWord(lowerText, end);
            string? word = first.Item1;
            int cursor = first.Item2;
            // Unlike TerminatesChorePhrase, a scope or ambiguous marker right after a phrase
            // accepts it without looking for a git target. "залить diff на сервер" counts.
            if (word is null) return true;
            if (Array.IndexOf(ScopeTerminators, word) >= 0) return true;
            if (Array.IndexOf(AmbiguousTerminators, word) >= 0) return true;
            if (Array.IndexOf(DestinationTerminators, word) < 0) return false;
            // After an explicit destination marker, up to three words across fillers must reach a
            // terminal target. "publish the diff to origin" counts. "publish the diff to the main
            // branch" does not, because "branch" follows "main".
            for (int i = 0; i < MaxTargetWords; i++)
            {
                (word, cursor) = NextWord(lowerText, cursor);
                if (word is null) return false;
                if (Array.IndexOf(GitTargets, word) >= 0)
                {
                    return IsTerminalAfterGitTarget(NextWord(lowerText, cursor).Item1);
                }
                if (Array.IndexOf(Fillers, word) < 0) return false;
            }
            return false;
        }

        private static (string? Word, int End) NextWord(string lowerText, int from)
        {
            int start = from;
            while (start < lowerText.Length && !char.IsLetter(lowerText[start])) start++;
            if (start >= lowerText.Length) return (null, start);
            int wordStart = start;
            while (start < lowerText.Length && char.IsLetter(lowerText[start])) start++;
            return (lowerText[wordStart..start], start);
        }

        private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
    }

    private readonly ProjectTodoReader _todos;
    private readonly BacklogService _backlog;
    private readonly SecretaryJournalService _journal;
    private readonly SecretaryPassStatsStore _stats;
    private readonly Func<string, string> _chatIdToProjectPath;
    private readonly double _minConfidenceToRecord;
    private readonly int _maxItemsPerPass;
    private readonly int _maxOpenSecretaryTodosPerProject;
    private readonly int _inputBudgetChars;
    private readonly bool _enableTodoMaterialization;
    private readonly bool _enableBacklogMaterialization;

    /// <summary>
    /// Both materialization switches default to false, so MaterializePass creates nothing until one
    /// is enabled.
    /// </summary>
    public SecretaryDebtWriter(
        ProjectTodoReader todos,
        BacklogService backlog,
        SecretaryJournalService journal,
        SecretaryPassStatsStore stats,
        Func<string, string> chatIdToProjectPath,
        double minConfidenceToRecord = 0.7,
        int maxItemsPerPass = 5,
        int maxOpenSecretaryTodosPerProject = 20,
        int inputBudgetChars = 24_000,
        bool enableTodoMaterialization = false,
        bool enableBacklogMaterialization = false)
    {
        _todos = todos;
        _backlog = backlog;
        _journal = journal;
        _stats = stats;
        _chatIdToProjectPath = chatIdToProjectPath;
        // The confidence filter is inclusive: a finding at exactly the minimum (0.7 by default)
        // passes.
        _minConfidenceToRecord = minConfidenceToRecord;
        _maxItemsPerPass = maxItemsPerPass;
        _maxOpenSecretaryTodosPerProject = maxOpenSecretaryTodosPerProject;
        _inputBudgetChars = inputBudgetChars;
        _enableTodoMaterialization = enableTodoMaterialization;
        _enableBacklogMaterialization = enableBacklogMaterialization;
    }

    /// Counters for one UI read.
    public SecretaryPassStats ReadStats() => _stats.Read();

    /// True when the durable aggregate could not be read back as current.
    public bool StatsUnsynchronized => _stats.Unsynchronized;

    /// Whether one candidate batch exceeds the per-pass input budget.
    public bool ExceedsInputBudget(int deltaChars) => deltaChars > _inputBudgetChars;

    public void RecordInputBudgetBreach(int deltaChars)
    {
        _stats.RecordBreach(SecretaryCapBreachKind.InputBudget, deltaChars);
        CoreDiagnostics.Log(LogTag,
            $"input budget breach — classify skipped (deltaChars={deltaChars} > budget={_inputBudgetChars})");
    }

    /// A cold slot hit the per-pass budget and stops for this pass; the rest is left for a later pass.
    public void RecordColdCatchUpDeferred(long remainingChars)
    {
        _stats.RecordBreach(SecretaryCapBreachKind.ColdCatchUpDeferred, remainingChars);
        CoreDiagnostics.Log(LogTag,
            $"cold catch-up deferred — {remainingChars} chars left for a later pass");
    }

    /// Materializes every recorded finding of a pass, bounded by `maxItemsPerPass`. A failure
    /// while materializing one finding is logged and the pass goes on (a recorded finding left
    /// un-materialized still shows in the journal and is retried next pass).
    public void MaterializePass(IReadOnlyList<SecretaryFinding> recorded)
    {
        if (recorded is null || recorded.Count == 0)
        {
            return;
        }
        int created = 0;
        HashSet<string> seenIds = new(StringComparer.Ordinal);
        Dictionary<string, string?> projectCache = new(StringComparer.Ordinal);
        HashSet<string> capBreachedProjectKeys = new(StringComparer.Ordinal);
        int droppedUserTodos = 0;
        int retirableTodos = 0;
        foreach (SecretaryFinding finding in recorded)
        {
            // A repeated id in one list is handled once. Findings without an id are never
            // de-duplicated.
            if (finding is null
                || (!string.IsNullOrEmpty(finding.Id) && !seenIds.Add(finding.Id)))
            {
                continue;
            }
            // Only user-todo and backlog findings are materialized here.
            if (finding.Type is not (SecretaryDebtType.UserTodo or SecretaryDebtType.Backlog))
                continue;
            if (finding.Type == SecretaryDebtType.UserTodo && !_enableTodoMaterialization)
                continue;
            if (finding.Type == SecretaryDebtType.Backlog && !_enableBacklogMaterialization)
                continue;
            if (finding.Type == SecretaryDebtType.UserTodo
                && !string.IsNullOrWhiteSpace(finding.RetirementSignal))
            {
                retirableTodos++;
            }
            if (finding.Status != SecretaryFindingStatus.Open
                || finding.MaterializedKind != SecretaryMaterializedKind.None
                || finding.Confidence < _minConfidenceToRecord)
            {
                continue;
            }
            // Commit/push chores are filtered here, in code — never trust the prompt. Each
            // dropped chore is closed so it leaves the active board immediately instead of
            // lingering until its TTL. Judged for EVERY materializable finding (todo and
            // backlog).
            if (CommitChoreVocabulary.IsCommitChore(finding.DedupKey, finding.DebtText))
            {
                _stats.RecordDroppedCommitChore();
                CoreDiagnostics.Log(LogTag,
                    $"dropped commit/push chore — owner's cadence, not verifiable (finding={finding.Id} "
                    + $"type={finding.Type} dedupKey='{finding.DedupKey}')");
                if (string.IsNullOrEmpty(finding.Id))
                {
                    CoreDiagnostics.Log(LogTag,
                        "dropped chore has no id — nothing to close "
                        + $"(dedupKey='{finding.DedupKey}')");
                }
                else if (!_journal.Close(
                             finding.Id,
                             SecretaryClosureOutcome.NotAchievable,
                             "commit/push chore — the owner's cadence, which the secretary cannot verify",
                             null))
                {
                    CoreDiagnostics.Log(LogTag,
                        $"dropped chore {finding.Id} could not be closed — it stays on the active board until its TTL");
                }
                continue;
            }
            if (finding.Type == SecretaryDebtType.UserTodo
                && string.IsNullOrWhiteSpace(finding.RetirementSignal))
            {
                droppedUserTodos++;
                // The guard is in code, not the prompt: a user-promised debt without a
                // retirement signal could never be settled by observation.
                _stats.RecordDroppedNoRetirementSignal();
                CoreDiagnostics.Log(LogTag,
                    "dropped user-todo with no retirement signal — cannot ever be settled by "
                    + $"observation (finding={finding.Id} dedupKey='{finding.DedupKey}')");
                continue;
            }
            if (created >= _maxItemsPerPass)
            {
                _stats.RecordBreach(SecretaryCapBreachKind.PerPassCeiling, created);
                CoreDiagnostics.Log(LogTag,
                    $"per-pass ceiling breach — stopping creation (created={created}, ceiling={_maxItemsPerPass})");
                break;
            }
            // The cache keeps null results too, so an unresolvable chat is resolved only once per
            // pass.
            string? projectPath = ResolveProjectPath(finding.ChatId, projectCache);
            if (string.IsNullOrEmpty(projectPath))
            {
                CoreDiagnostics.Log(LogTag,
                    $"skip (unresolved project for chat {finding.ChatId}) — finding {finding.Id} left un-materialized");
                continue;
            }
            try
            {
                if (finding.Type == SecretaryDebtType.UserTodo)
                {
                    if (capBreachedProjectKeys.Contains(projectPath)) continue;
                    switch (MaterializeTodo(finding, projectPath))
                    {
                        // NotCreated and OpenCapBreached leave created unchanged, so they never
                        // use up the per-pass ceiling.
                        case TodoOutcome.NotCreated:
                            break;
                        case TodoOutcome.Created:
                            created++;
                            break;
                        case TodoOutcome.OpenCapBreached:
                            // Every later user-todo of this project this pass lands in the same cap —
                            // stop re-proving it.
                            capBreachedProjectKeys.Add(projectPath);
                            break;
                    }
                    continue;
                }
                if (MaterializeBacklog(finding, projectPath))
                {
                    created++;
                }
            }
            catch (Exception ex)
            {
                CoreDiagnostics.Log(LogTag,
                    $"materialize failed for finding {finding.Id} ({finding.Type}) chat={finding.ChatId}: {ex.Message}");
            }
        }
        // Two or more dropped user-todos and none retirable suggests the provider lost the
        // field — make the cause legible.
        if (droppedUserTodos >= 2 && retirableTodos == 0)
        {
            CoreDiagnostics.Log(LogTag,
                $"whole-pass retirement-signal loss — all {droppedUserTodos} user-todos of this pass carried no "
                + "signal; suspect the provider LOST the field (weak/local model, schema slip) rather than the "
                + "secretary declining to name one");
        }
    }

    /// Auto-closes the materialized TODO of a finding the user's chat has addressed — the linked
    /// todo is toggled so the tile disappears without waiting for TTL. Returns whether a todo was
    /// actually toggled (false: finding has no todo link, the project is unresolvable, or the
    /// todo is already gone). Backlog proposals are retired via `TryCancelMaterializedProposal`.
    public bool TryCompleteMaterializedItem(SecretaryFinding? f)
    {
        if (f is null)
        {
            return false;
        }
        if (f.MaterializedKind != SecretaryMaterializedKind.Todo
            || string.IsNullOrEmpty(f.MaterializedItemId))
        {
            return false;
        }
        string? projectPath = _chatIdToProjectPath(f.ChatId);
        if (string.IsNullOrEmpty(projectPath))
        {
            return false;
        }
        // MaterializedItemId was stored from item.Id.ToString(), so ids are compared in that same
        // string form. Listing by project keeps the lookup inside the chat's project.
        TodoItem? linked = _todos
            .ListForProject(projectPath, null)
            .FirstOrDefault(t => string.Equals(t.Id.ToString(), f.MaterializedItemId, StringComparison.Ordinal));
        if (linked is null)
        {
            CoreDiagnostics.Log(LogTag,
                $"auto-close: linked todo {f.MaterializedItemId} already gone (finding {f.Id}) — nothing to complete");
            return false;
        }
        // No status or author check precedes this toggle; the result is whatever Toggle reports.
        bool toggled = _todos.Toggle(linked);
        CoreDiagnostics.Log(LogTag,
            toggled
                ? $"auto-close: completed linked todo {linked.Id} (finding {f.Id})"
                : $"auto-close: linked todo {linked.Id} could not be completed (finding {f.Id})");
        return toggled;
    }

    /// Cancels the untriaged backlog proposal behind a finding. Returns false when the finding
    /// has no backlog link, the chat's project is unresolvable, or the proposal is gone or
    /// belongs to another project.
    public bool TryCancelMaterializedProposal(SecretaryFinding? f, string reason)
    {
        if (f is null)
        {
            return false;
        }
        if (f.MaterializedKind != SecretaryMaterializedKind.Backlog
            || string.IsNullOrEmpty(f.MaterializedItemId))
        {
            return false;
        }
        string? projectPath = _chatIdToProjectPath(f.ChatId);
        if (string.IsNullOrEmpty(projectPath))
        {
            CoreDiagnostics.Log(LogTag,
                $"self-retire: unresolved project for chat {f.ChatId} (finding {f.Id}) — nothing cancelled");
            return false;
        }
        // The feature is looked up by id across all projects. The path comparison below is what
        // keeps the cancel inside the chat's project.
        BacklogFeature? linked = _backlog.GetFeatureById(f.MaterializedItemId);
        if (linked is null
            || !PathHelper.PathEqualsSafe(linked.ProjectPath, projectPath))
        {
            CoreDiagnostics.Log(LogTag,
                linked is null
                    ? $"self-retire: linked proposal {f.MaterializedItemId} is gone (finding {f.Id}) — nothing cancelled"
                    : $"self-retire: linked proposal {f.MaterializedItemId} belongs to another project "
                    + $"(finding {f.Id}, chat project '{projectPath}') — nothing cancelled");
            return false;
        }
        bool cancelled = _backlog.CancelUntriagedProposal(f.MaterializedItemId, reason);
        CoreDiagnostics.Log(LogTag,
            cancelled
                ? $"self-retire: cancelled untriaged proposal {f.MaterializedItemId} (finding {f.Id})"
                : $"self-retire: proposal {f.MaterializedItemId} not cancellable — "
                + $"promoted/started/gone (finding {f.Id})");
        return cancelled;
    }

    /// Retires the materialized secretary todo behind a user-todo finding the owner has answered
    /// or withdrawn, by toggling it. Scope-bound like the backlog helpers: no link → false,
    /// unresolved chat project → false, a todo outside that project → false, and a todo that is
    /// not still open or that the secretary did not author is NEVER touched.
    public bool TryRetireMaterializedTodo(SecretaryFinding? f, string reason)
    {
        if (f is null)
        {
            return false;
        }
        if (f.MaterializedKind != SecretaryMaterializedKind.Todo
            || string.IsNullOrEmpty(f.MaterializedItemId))
        {
            return false;
        }
        string? projectPath = _chatIdToProjectPath(f.ChatId);
        if (string.IsNullOrEmpty(projectPath))
        {
            CoreDiagnostics.Log(LogTag,
                $"self-retire todo: unresolved project for chat {f.ChatId} (finding {f.Id}) — nothing retired");
            return false;
        }
        TodoItem? linked = _todos
            .ListForProject(projectPath, null)
            .FirstOrDefault(t => string.Equals(t.Id.ToString(), f.MaterializedItemId, StringComparison.Ordinal));
        if (linked is null
            || !string.Equals(linked.Status, "open", StringComparison.Ordinal)
            || !string.Equals(linked.CreatedBy, SecretaryAuthor, StringComparison.Ordinal))
        {
            CoreDiagnostics.Log(LogTag,
                linked is null
                    ? $"self-retire todo: linked todo {f.MaterializedItemId} is gone or in another project "
                    + $"(finding {f.Id}, chat project '{projectPath}') — nothing retired"
                    : $"self-retire todo: linked todo {f.MaterializedItemId} is not a still-open secretary todo "
                    + $"(finding {f.Id}, status='{linked.Status}', createdBy='{linked.CreatedBy}') — nothing retired");
            return false;
        }
        bool toggled = _todos.Toggle(linked);
        CoreDiagnostics.Log(LogTag,
            toggled
                ? $"self-retire todo: retired secretary todo {linked.Id} (finding {f.Id}, reason='{reason}')"
                : $"self-retire todo: todo {linked.Id} could not be retired (finding {f.Id})");
        return toggled;
    }

    /// For one chat's open backlog findings linked to a proposal feature: a proposal that is gone,
    /// cancelled or already triaged is reported as vanished; a still-untriaged proposal of the
    /// chat's project gets the backlog features whose raw idea overlaps its text as candidates.
    /// Proposals linked to another project are skipped. Never throws out; nothing found → no
    /// candidates.
    public IReadOnlyList<StaleProposalCandidates> FindStaleProposalCandidates(string chatId)
    {
        try
        {
            // Only open backlog findings that carry a backlog link are considered.
            List<SecretaryFinding> proposals = _journal.List(chatId, false)
                .Where(f => f is not null
                            && f.Status == SecretaryFindingStatus.Open
                            && f.Type == SecretaryDebtType.Backlog
                            && f.MaterializedKind == SecretaryMaterializedKind.Backlog
                            && !string.IsNullOrEmpty(f.MaterializedItemId))
                .ToList();
            if (proposals.Count == 0)
            {
                return Array.Empty<StaleProposalCandidates>();
            }
            string? projectPath = _chatIdToProjectPath(chatId);
            if (string.IsNullOrEmpty(projectPath))
            {
                return Array.Empty<StaleProposalCandidates>();
            }
            // The candidate space is ONE read for all proposals of the chat.
            List<BacklogFeature> features = _backlog.GetFeatures(projectPath);
            DateTime now = DateTime.UtcNow;
            List<StaleProposalCandidates> result = new();
            // Tokenized raw ideas are cached by feature id for all proposals of this chat, since
            // every proposal scans the same feature list.
            Dictionary<string, HashSet<string>> taskTerms = new(StringComparer.Ordinal);
            foreach (SecretaryFinding p in proposals)
            {
                BacklogFeature? linked = _backlog.GetFeatureById(p.MaterializedItemId!);
                // Gone, cancelled or already triaged: no scan, reported as vanished.
                if (linked is null || linked.Status == FeatureStatus.Cancelled || !linked.NeedsTriage)
                {
                    // Vanished entries carry no candidates. Cross-project and no-longer-untriaged
                    // proposals below produce no entry at all.
                    result.Add(new StaleProposalCandidates(
                        p, Array.Empty<StaleTaskCandidate>(), Vanished: true, Truncated: false));
                    continue;
                }
                // A cross-project link may NOT be scanned: its ids/raw ideas would ride into the
                // decider payload. Empty candidates keep the proposal un-retired.
                if (!PathHelper.PathEqualsSafe(linked.ProjectPath, projectPath))
                {
                    CoreDiagnostics.Log(LogTag,
                        $"stale-proposal scan skipped finding {p.Id}: linked feature {p.MaterializedItemId} "
                        + "belongs to another project");
                    continue;
                }
                // The service's own untriaged check can still reject a proposal that passed the
                // NeedsTriage test. Such a proposal is skipped without a vanished report.
                if (!_backlog.IsUntriagedProposal(p.MaterializedItemId!))
                {
                    continue;
                }
                StaleProposalCandidates? outcome = ScanCandidates(p, linked, features, now, taskTerms);
                if (outcome is not null)
                {
                    result.Add(outcome);
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogTag,
                "stale-proposal scan failed for chat " + chatId + ": " + ex.Message);
            return Array.Empty<StaleProposalCandidates>();
        }
    }

    /// For one chat's open findings linked to a materialized todo: a todo that is gone, no longer
    /// open, or not authored by the secretary is reported as vanished; an open secretary todo gets
    /// the backlog features whose raw idea overlaps its text as candidates. One backlog read;
    /// never throws out.
    public IReadOnlyList<StaleProposalCandidates> FindStaleTodoCandidates(string chatId)
    {
        try
        {
            List<SecretaryFinding> todos = _journal.List(chatId, false)
                .Where(f => f is not null
                            && f.Status == SecretaryFindingStatus.Open
                            && f.MaterializedKind == SecretaryMaterializedKind.Todo
                            && !string.IsNullOrEmpty(f.MaterializedItemId))
                .ToList();
            if (todos.Count == 0)
            {
                return Array.Empty<StaleProposalCandidates>();
            }
            string? projectPath = _chatIdToProjectPath(chatId);
            if (string.IsNullOrEmpty(projectPath))
            {
                return Array.Empty<StaleProposalCandidates>();
            }
            // Todo liveness from this project's todos — a materialized todo missing from here
            // was closed or retired.
            Dictionary<string, TodoItem> byId = new(StringComparer.Ordinal);
            List<BacklogFeature> features;
            DateTime now;
            List<StaleProposalCandidates> result;
            Dictionary<string, HashSet<string>> taskTerms;
            foreach (TodoItem t in _todos.ListForProject(projectPath, null))
            {
                if (t is not null)
                {
                    byId[t.Id.ToString()] = t;
                }
            }
            features = _backlog.GetFeatures(projectPath);
            now = DateTime.UtcNow;
            result = new List<StaleProposalCandidates>();
            taskTerms = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            foreach (SecretaryFinding td in todos)
            {
                // Gone, already closed, or not the secretary's own todo: no scan.
                if (!byId.TryGetValue(td.MaterializedItemId!, out TodoItem? linked)
                    || !string.Equals(linked.Status, "open", StringComparison.Ordinal)
                    || !string.Equals(linked.CreatedBy, SecretaryAuthor, StringComparison.Ordinal))
                {
                    result.Add(new StaleProposalCandidates(
                        td, Array.Empty<StaleTaskCandidate>(), Vanished: true, Truncated: false));
                    continue;
                }
                StaleProposalCandidates? outcome = ScanCandidates(td, null, features, now, taskTerms);
                if (outcome is not null)
                {
                    result.Add(outcome);
                }
            }
            return result;
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log(LogTag,
                "stale-todo scan failed for chat " + chatId + ": " + ex.Message);
            return Array.Empty<StaleProposalCandidates>();
        }
    }

    /// Shared candidate collection for one finding: triaged, non-cancelled features count (done
    /// ones only within `ClosedTaskWindow`), scored by token overlap of their raw idea against
    /// the finding text; the strongest matches win (ties: ascending id).
    /// <paramref name="linked"/> is the finding's OWN proposal feature, excluded from the scan;
    /// null when there is none.
    /// <paramref name="taskTerms"/> memoises the tokenization of feature raw ideas ACROSS findings
    /// of one scan.
    private StaleProposalCandidates? ScanCandidates(
        SecretaryFinding proposal,
        BacklogFeature? linked,
        IReadOnlyList<BacklogFeature> features,
        DateTime now,
        Dictionary<string, HashSet<string>> taskTerms)
    {
        List<StaleTaskCandidate> matches = new();
        HashSet<string> proposalTerms = SecretaryProposalOverlap.Tokenize(proposal.DebtText);
        // Under 4 content tokens the overlap measure stops separating: a short shared form
        // would still reach the match threshold. No candidate (the proposal simply stays).
        if (proposalTerms.Count < 4)
        {
            return null;
        }
        foreach (BacklogFeature feature in features)
        {
            if (feature is null
                || (linked is not null
                    && string.Equals(feature.Id, linked.Id, StringComparison.Ordinal)))
            {
                continue;
            }
            // Untriaged proposals and cancelled features are not work that covers the finding.
            if (feature.NeedsTriage || feature.Status == FeatureStatus.Cancelled)
            {
                continue;
            }
            // Only Done features age out; features in other statuses count however old they are. A
            // Done feature without CompletedAt ages from UpdatedAt. The comparison is strict, so a
            // feature closed exactly 30 days ago is kept.
            if (feature.Status == FeatureStatus.Done)
            {
                DateTime closedAt = feature.CompletedAt ?? feature.UpdatedAt;
                if (now - closedAt > ClosedTaskWindow)
                {
                    continue;
                }
            }
            // Skipped before tokenizing, since the id keys the token cache and names the
            // candidate.
            if (string.IsNullOrEmpty(feature.Id))
            {
                continue;
            }
            if (!taskTerms.TryGetValue(feature.Id!, out HashSet<string>? taskTokens))
            {
                taskTerms[feature.Id!] = taskTokens = SecretaryProposalOverlap.Tokenize(feature.RawIdea);
            }
            double score = SecretaryProposalOverlap.Score(taskTokens, proposalTerms);
            // Inclusive threshold: a score of exactly 0.6 is a match.
            if (score >= 0.6)
            {
                matches.Add(new StaleTaskCandidate(feature.Id!, feature.RawIdea ?? "", score));
            }
        }
        // No match yields null, and callers add nothing. The finding gets no entry, unlike a
        // vanished one.
        if (matches.Count == 0)
        {
            return null;
        }
        // Strongest overlap first, deterministic id tie-break (ascending ordinal).
        matches.Sort((x, y) =>
        {
            int byScore = y.Score.CompareTo(x.Score);
            return byScore != 0 ? byScore : string.CompareOrdinal(x.TaskId, y.TaskId);
        });
        // Bound the candidate count and total raw-idea text; the first candidate is always kept.
        List<StaleTaskCandidate> kept = new();
        int keptChars = 0;
        bool truncated = false;
        foreach (StaleTaskCandidate candidate in matches)
        {
            // A seventh match sets truncated even when the text budget is not reached.
            if (kept.Count >= MaxCandidatesPerProposal)
            {
                truncated = true;
                break;
            }
            // The text ceiling applies only once something is kept, so a single raw idea over
            // 12,000 chars is still passed on. The loop stops at the first candidate that would
            // overflow rather than skipping to shorter ones. Raw ideas of 5,000, 6,000 and 2,000
            // chars keep the first two (11,000) and stop at the third (13,000 > 12,000), marking
            // the result truncated.
            if (kept.Count > 0
                && keptChars + candidate.RawIdea.Length > MaxCandidateTextChars)
            {
                truncated = true;
                break;
            }
            kept.Add(candidate);
            keptChars += candidate.RawIdea.Length;
        }
        if (truncated)
        {
            CoreDiagnostics.Log(LogTag,
                "stale-proposal scan truncated candidates for finding " + proposal.Id
                + $" (matched={matches.Count}, kept={kept.Count}, chars={keptChars})");
        }
        return new StaleProposalCandidates(
            proposal, kept, Vanished: false, Truncated: truncated);
    }

    private string? ResolveProjectPath(string? chatId, Dictionary<string, string?> cache)
    {
        if (cache.TryGetValue(chatId!, out string? cached))
        {
            return cached;
        }
        string? resolved = _chatIdToProjectPath(chatId!);
        cache[chatId!] = resolved;
        return resolved;
    }

    private TodoOutcome MaterializeTodo(SecretaryFinding finding, string projectPath)
    {
        // Per-project cap on open secretary todos.
        int openTodos = CountOpenSecretaryTodos(projectPath);
        if (openTodos >= _maxOpenSecretaryTodosPerProject)
        {
            _stats.RecordBreach(SecretaryCapBreachKind.GlobalOpenCap, openTodos);
            CoreDiagnostics.Log(LogTag,
                $"global open-cap breach — todo NOT created for project '{projectPath}' "
                + $"(open secretary todos={openTodos}, cap={_maxOpenSecretaryTodosPerProject})");
            return TodoOutcome.OpenCapBreached;
        }
        string tabId = SecretaryTabId(projectPath);
        TodoItem? item = _todos.Add(
            finding.DebtText,
            tabId,
            finding.ChatId,
            projectPath,
            SecretaryAuthor);
        if (item is null)
        {
            CoreDiagnostics.Log(LogTag,
                "todo write returned null (cap/validation) for finding " + finding.Id + " tab=" + tabId);
            return TodoOutcome.NotCreated;
        }
        // A failed mark must never crash the pass: the todo already exists.
        if (!_journal.MarkMaterialized(finding.Id!, SecretaryMaterializedKind.Todo, item.Id.ToString()))
        {
            CoreDiagnostics.Log(LogTag,
                $"materialization NOT recorded on finding {finding.Id} (todo {item.Id} EXISTS) — "
                + "a later pass may create a DUPLICATE todo for this debt");
        }
        _stats.RecordMaterialized(SecretaryMaterializedKind.Todo);
        CoreDiagnostics.Log(LogTag,
            $"todo created (finding={finding.Id} todo={item.Id} tab={tabId} project='{projectPath}')");
        return TodoOutcome.Created;
    }


    private bool MaterializeBacklog(SecretaryFinding finding, string projectPath)
    {
        // Failures surface as exceptions and are caught per finding in MaterializePass. Once
        // AddFeature returns, the feature always counts as created.
        BacklogFeature item = _backlog.AddFeature(
            projectPath,
            finding.DebtText,
            finding.ChatId,
            null,
            true,
            true);
        if (!_journal.MarkMaterialized(finding.Id!, SecretaryMaterializedKind.Backlog, item.Id!))
        {
            CoreDiagnostics.Log(LogTag,
                $"materialization NOT recorded on finding {finding.Id} (feature {item.Id} EXISTS) — "
                + "a later pass may create a DUPLICATE backlog feature for this debt");
        }
        _stats.RecordMaterialized(SecretaryMaterializedKind.Backlog);
        CoreDiagnostics.Log(LogTag,
            $"backlog feature created (finding={finding.Id} feature={item.Id} project='{projectPath}')");
        return true;
    }

    /// Current open todos of this project authored by the secretary.
    private int CountOpenSecretaryTodos(string projectPath) =>
        _todos.ListForProject(projectPath, null)
              .Count(t => string.Equals(t.CreatedBy, SecretaryAuthor, StringComparison.Ordinal)
                          && string.Equals(t.Status, "open", StringComparison.Ordinal));

    /// Deterministic per-project tab: `secretary-` + 16 lowercase hex of SHA-256 over the
    /// canonical path key. 8 bytes (64 bits) make a collision between projects unlikely: a
    /// collision would MERGE two projects' secretary todos onto one tab.
    public static string SecretaryTabId(string projectPath)
    {
        // The canonical key is hashed rather than the raw path, so path spellings that PathHelper
        // treats as one key share a tab.
        string key = PathHelper.CanonicalPathKeySafe(projectPath);
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)));
        return "secretary-" + hash[..16].ToLowerInvariant();
    }

    private enum TodoOutcome
    {
        Created,          // a todo row was written this call
        OpenCapBreached,  // the per-project open cap is full — no write attempted
        NotCreated        // the write returned nothing (cap/validation)
    }
}
