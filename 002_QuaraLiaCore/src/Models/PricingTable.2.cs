using System;
using System.Collections.Generic;
using System.Linq;

namespace QuaraLia.Core.Models
{
    /// <summary>
    /// Compile-time pricing table for LLM models, embedded so pricing travels with the runtime.
    ///
    /// CatalogDate is the date the prices were last verified.
    /// </summary>
    public static class PricingTable
    {
        /// <summary>
        /// Immutable price snapshot for a single model.
        /// </summary>
        public record Price(
            decimal InputUsd,
            decimal CacheWrite5mUsd,
            decimal CacheWrite1hUsd,
            decimal CacheReadUsd,
            decimal OutputUsd);

        /// <summary>
        /// Catalog version stamp.
        /// </summary>
        public static DateTime CatalogDate => new(2026, 5, 3);

        /// <summary>
        /// Keys compare case-insensitively, so "CLAUDE-HAIKU-4-5" and "claude-haiku-4-5" find the
        /// same entry.
        /// </summary>
        private static readonly Dictionary<string, Price> _prices = new(StringComparer.OrdinalIgnoreCase)
        {
            // The bridge uses Opus 4.7 exclusively.
            // String 'opus' and 4.6 kept as aliases pointing to Opus 4.7 rates since 4.6 and 4.7
            // are billed at the same per-token rates.
            ["claude-opus-4-7"] = new(5.00m, 6.25m, 10.00m, 0.50m, 25.00m),
            ["opus"]            = new(5.00m, 6.25m, 10.00m, 0.50m, 25.00m),  // alias → 4.7 rates
            ["claude-opus-4-6"] = new(5.00m, 6.25m, 10.00m, 0.50m, 25.00m),
            // Sonnet 4.6 / 4.5
            ["claude-sonnet-4-6"] = new(1.00m, 1.25m, 2.00m, 0.10m, 5.00m),
            ["sonnet"]            = new(1.00m, 1.25m, 2.00m, 0.10m, 5.00m),
            ["claude-sonnet-4-5"] = new(1.00m, 1.25m, 2.00m, 0.10m, 5.00m),
            // Haiku 4.5
            ["claude-haiku-4-5"] = new(0.25m, 0.3125m, 0.50m, 0.025m, 1.25m),
            ["haiku"]            = new(0.25m, 0.3125m, 0.50m, 0.025m, 1.25m),
            // Legacy 3.5 models
            ["claude-3-5-haiku"]  = new(0.25m, 0.3125m, 0.50m, 0.025m, 1.25m),
            ["claude-3-5-sonnet"] = new(3.00m, 3.75m, 6.00m, 0.30m, 15.00m),
            // Opus 3 (deprecated, retained for cost back-fill of older transcripts)
            ["claude-3-opus"]     = new(15.00m, 18.75m, 30.00m, 1.50m, 75.00m),
        };

        /// <summary>
        /// A read-only view over the same table, so it keeps case-insensitive matching.
        /// </summary>
        public static IReadOnlyDictionary<string, Price> All => _prices;

        /// <summary>
        /// Returns the price for a model ID. Try order:
        /// 1. Exact match (case-insensitive)
        /// 2. Strip the -YYYYMMDD date suffix (model IDs like
        ///    claude-sonnet-4-6-20261120 land on this branch) and retry
        /// 3. For claude-prefixed IDs, the longest known key contained in the ID
        /// 4. Unknown model → log miss + zero-cost fallback (not $0 silently)
        /// </summary>
        public static Price GetPrice(string modelId)
        {
            // A null or empty ID logs a diagnostic and prices at zero instead of throwing.
            if (string.IsNullOrEmpty(modelId))
            {
                CoreDiagnostics.Log("PRICING_FALLBACK", "modelId is null/empty, using zero-cost");
                return new Price(0, 0, 0, 0, 0);
            }

            if (_prices.TryGetValue(modelId, out var exact))
                return exact;

            var stripped = StripDateSuffix(modelId);
            // StripDateSuffix returns the same instance when nothing was cut, so the retry runs
            // only after a suffix was removed.
            if (!ReferenceEquals(stripped, modelId) && stripped.Length != modelId.Length)
            {
                if (_prices.TryGetValue(stripped, out var hit))
                    return hit;
            }

            // Substring matching is limited to claude-prefixed IDs, so short aliases like "opus"
            // cannot price unrelated models.
            if (modelId.StartsWith("claude", StringComparison.OrdinalIgnoreCase))
            {
                // Longest key first: "claude-3-5-sonnet-latest" contains both "claude-3-5-sonnet"
                // (3.00 input) and "sonnet" (1.00), and must take 3.00.
                foreach (var kv in _prices.OrderByDescending(k => k.Key.Length))
                {
                    if (modelId.Contains(kv.Key, StringComparison.OrdinalIgnoreCase))
                        return kv.Value;
                }
            }

            CoreDiagnostics.Log("PRICING_FALLBACK",
                $"No price found for model '{modelId}', using zero-cost (non-Claude model)");
            return new Price(0, 0, 0, 0, 0);
        }

        /// <summary>
        /// Strips the -YYYYMMDD date suffix if present (e.g. claude-sonnet-4-6-20261120
        /// → claude-sonnet-4-6). Returns the original string when no suffix matches.
        /// </summary>
        private static string StripDateSuffix(string modelId)
        {
            // At least one character must precede the 9-character "-YYYYMMDD" tail; any eight
            // digits qualify, since the date itself is not checked.
            if (modelId.Length <= 9 || modelId[^9] != '-') return modelId;
            for (int i = modelId.Length - 8; i < modelId.Length; i++)
                if (!char.IsDigit(modelId[i])) return modelId;
            return modelId[..^9];
        }
    }
}
