/*
 * Turns an optional local reset time into a labelled status line by comparing it with the supplied
 * current local time.
 */
using System.Globalization;

namespace QuaraLia.Core.Services;

public static class LimitResetLineFormatter
{
    public static string Format(string label, DateTime? resetsAtLocal, DateTime nowLocal)
    {
        if (resetsAtLocal is not { } r) return $"{label}: unknown";
        // A reset time equal to now already counts as renewed.
        if (r <= nowLocal) return $"{label}: Already renewed";
        // Invariant culture keeps month names in English, so 5 March 14:30 gives "label: resets 05
        // Mar, 14:30".
        return $"{label}: resets " + r.ToString("dd MMM, HH:mm", CultureInfo.InvariantCulture);
    }
}
