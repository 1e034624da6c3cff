/*
 * Pulls task proposals out of text. Each team-task block whose JSON body has a non-blank rawIdea
 * string becomes a FeatureProposal and is cut from the text. Blocks that fail to parse or lack
 * that field stay exactly as written. Priority comes from an optional numeric priority field and
 * is 100 otherwise.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace QuaraLia.Services;

public static partial class FeatureProposalDetector
{
    public record FeatureProposal(string RawIdea, int Priority = 100);

    /// <summary>
    /// Singleline lets the lazy group span newlines, so group 1 is the body up to the first closing
    /// delimiter after the tag, and several blocks in one text are matched one by one.
    /// </summary>
    [GeneratedRegex(@"\x60\x60\x60team-task\s*\n(.*?)\x60\x60\x60", RegexOptions.Singleline)]
    private static partial Regex TeamTaskBlock();

    public static (string Cleaned, List<FeatureProposal> Proposals) Extract(string text)
    {
        if (string.IsNullOrEmpty(text))
            return (text ?? "", new List<FeatureProposal>());

        var proposals = new List<FeatureProposal>();

        var cleaned = TeamTaskBlock().Replace(text, match =>
        {
            try
            {
                var json = match.Groups[1].Value.Trim();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // TryGetProperty throws InvalidOperationException when the root is not an object,
                // and GetString does the same for a non-string rawIdea; the catch below keeps such
                // blocks.
                if (!root.TryGetProperty("rawIdea", out var ideaElem))
                    return match.Value;

                var rawIdea = ideaElem.GetString();
                if (string.IsNullOrWhiteSpace(rawIdea))
                    return match.Value;

                // A number that is not a 32-bit integer, such as 2.5, makes GetInt32 throw
                // FormatException, so the whole block stays in place.
                var priority = root.TryGetProperty("priority", out var prioElem)
                               && prioElem.ValueKind == JsonValueKind.Number
                    ? prioElem.GetInt32() : 100;

                proposals.Add(new FeatureProposal(rawIdea, priority));
            }
            catch (JsonException)
            {
                return match.Value;
            }
            catch (Exception ex) when (ex is InvalidOperationException or FormatException)
            {
                return match.Value;
            }

            return "";
        });

        // When no block was accepted, the original text comes back untrimmed; only a successful
        // extraction trims the result.
        if (proposals.Count == 0)
            return (text, new List<FeatureProposal>());

        return (cleaned.Trim(), proposals);
    }
}
