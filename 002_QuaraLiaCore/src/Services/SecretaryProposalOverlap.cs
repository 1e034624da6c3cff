using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services;

/// <summary>
/// Fuzzy-overlap scoring for secretary proposals — the missing layer below the exact-text
/// and cross-store fingerprint gates. Idle extraction yields MANY one-shot chats that each
/// restate the SAME standing mandate ("make the secretary work better, tighter caps, …")
/// with different free AI-generated wording, so normalized-text equality and identical
/// (kind, target) fingerprints both miss them; a clearance then lets every restatement
/// dispatch its own worker.
/// </summary>
/// <remarks>
/// Pure, stateless math — no I/O, no review machinery — so every consumer gate (create dedupe,
/// in-flight preview, pass-close auto-clear, tracker-persist filter, the dispatch corral) scores
/// pairs identically. Measure: the SMALLER token set scored against the LARGER one —
/// containment, not Jaccard. A genuine restatement usually has shorter prose than the
/// proposal it restates (a candidate mandate restates a person's several-sentence
/// request), and Jaccard's union denominator penalizes exactly that length asymmetry
/// into a miss.
/// </remarks>
public static class SecretaryProposalOverlap
{
    /// <summary>
    /// Containment score that counts as a restatement (empirically re-measured on two
    /// operator-reported clusters): shares 0.62–0.85, clearly-distinct 0–0.59. The review
    /// gate consumes the same score as a PRE-FILTER (never the sole signal): a high pair
    /// still needs one restatement verdict, and a low one a dual distinctness verdict.
    /// </summary>
    public const double Threshold = 0.6;

    /// <summary>
    /// Below this token count a pair is not scored: restatements of a standing,
    /// detailed mandate carry 30+ tokens, so short equality only there is exactly the
    /// coincidence (one common word in two short proposals → 1/2 = 0.5) the gate must
    /// not turn into a silent drop. The exact-equality check covers short restatements.
    /// </summary>
    public const int MinTerms = 4;

    /// <summary>Score of two raw texts (tokenized here).</summary>
    public static double Score(string? a, string? b) => Score(Tokenize(a), Tokenize(b));

    /// <summary>
    /// Containment of the smaller term set inside the larger: fraction of the shorter
    /// proposal's distinctive tokens that the longer one also has.
    /// </summary>
    public static double Score(HashSet<string>? a, HashSet<string>? b)
    {
        // Null or empty on either side scores 0, so the division below never divides by zero.
        var setA = a; if (setA == null || setA.Count == 0) return 0d;
        var setB = b; if (setB == null || setB.Count == 0) return 0d;
        // With equal sizes the score is the same whichever set is chosen, so the result is
        // symmetric in its arguments.
        var (smaller, larger) = setA.Count <= setB.Count ? (setA, setB) : (setB, setA);
        // Applies to the smaller set after stop words are removed. For example, sets of 3 and 50
        // terms sharing all 3 score 0, not 1.
        if (smaller.Count < MinTerms) return 0d;
        var common = 0;
        foreach (var term in smaller) if (larger.Contains(term)) common++;
        // Range 0..1. For example, 7 of the smaller set's 10 terms found in the larger gives 0.7,
        // which is at or above Threshold.
        return (double)common / smaller.Count;
    }

    // Word-ish runs (unicode letters/digits): punctuation and symbols — and any
    // residual markup — never form tokens, so wrapping or appended fields cannot skew the
    // comparison.
    private static readonly Regex Wordish =
        new(@"[\p{L}\p{N}]+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits <paramref name="text"/> into distinct lower-cased word tokens, dropping stop words.
    /// </summary>
    public static HashSet<string> Tokenize(string? text)
    {
        // Ordinal matching is enough because terms are lower-cased invariantly first. Entries in
        // StopWords must therefore be lower case too.
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(text)) return result;
        foreach (Match m in Wordish.Matches(text))
        {
            // Invariant casing keeps scores independent of the machine's culture.
            var term = m.Value.ToLowerInvariant();
            // No stemming or letter normalization is done, so inflected forms are distinct terms
            // and spelling variants need separate stop-list entries. Repeated words count once.
            if (!StopWords.Contains(term)) result.Add(term);
        }
        return result;
    }

    // Russian + English function words: a share of them is the same coincidence as one
    // common content word — both clusters that motivated the gate are Russian prose.
    private static readonly HashSet<string> StopWords = new(StringComparer.Ordinal)
    {
        "и","а","но","или","либо","да","не","ни","нет","в","во","на","с","со","к","ко","по","за","из","изо",
        "о","об","обо","от","ото","до","для","при","про","у","над","под","перед","между","через","без",
        "же","ли","бы","б","что","чтобы","как","так","тоже","также","тот","та","то","те","этот","эта","это","эти",
        "том","этом","того","этого","был","была","было","были","быть","есть","ещё","еще","уже","только",
        "если","когда","чем","чего","который","которая","которое","которые","которых","которым",
        "он","она","оно","они","я","мы","вы","ты","его","её","ее","их","им","них","нём","нем","свой","своя",
        "своё","свое","свои","себя","себе","там","тут","здесь","где","куда","вот","все","всё","всех","всем",
        "the","a","an","and","or","not","no","nor","in","on","at","to","of","for","with","by","from","into",
        "onto","over","under","is","are","was","were","be","been","being","am","it","its","this","that","these",
        "those","there","here","as","if","then","than","so","but","because","we","you","i","he","she","they",
        "them","our","your","their","do","does","did","has","have","had","will","would","can","could","should",
        "must","may","might","up","out","off","all","any","some","more","most","also","just","only","very","too",
    };
}
