using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Strips pseudo-XML / prompt-style tags from text so that very long,
    /// prefetched chunks of user data (e.g. a TODO item copy-pasted from
    /// arbitrary web content) cannot inject a fake <c>&lt;api-context force="high"&gt;</c>
    /// block that the LLM might mistake for an authoritative system marker.
    /// Only ever applied to PREFETCHED DATA, never to the user's question itself
    /// or to our own server-emitted context blocks.
    /// </summary>
    public static class PromptStructureSanitizer
    {
        // Matches any opening or closing tag in the form <[/]name...>, case-insensitive.
        // Catches: <api-context>, <by-gui-api>, </by-gui-api>, <system>, <prompt>, etc.
        // The 1-second match timeout protects against catastrophic backtracking on
        // pathological inputs (defense in depth — the pattern is linear in practice).
        private static readonly Regex XmlTagRegex = new Regex(
            @"</?[a-z][-a-z0-9]*(?:\s[^>]*)?>",
            RegexOptions.IgnoreCase | RegexOptions.Compiled,
            TimeSpan.FromSeconds(1));

        /// <summary>
        /// Replaces every XML/HTML-style tag with the inert literal <c>[tag-removed]</c>.
        /// Safe to call on TODO text, prefetched context, or any other path that gets
        /// embedded into a Claude prompt verbatim.
        /// </summary>
        public static string Sanitize(string? text)
        {
            // Null becomes "" and empty stays empty, so callers always get a non-null string.
            if (string.IsNullOrEmpty(text))
                return text ?? "";

            // If matching times out, the fallback rewrites every angle bracket, not just tags. For
            // example, "a < b" becomes "a [ b".
            try
            {
                // A letter must follow "<" or "</", so "a < b" and "<3" survive.
                // "<system>hi</system>" becomes "[tag-removed]hi[tag-removed]".
                return XmlTagRegex.Replace(text, "[tag-removed]");
            }
            catch (RegexMatchTimeoutException)
            {
                // Truly pathological input — return a degraded but still safe string.
                return text.Replace("<", "[").Replace(">", "]");
            }
        }
    }
}
