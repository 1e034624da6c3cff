using System.Text.RegularExpressions;

namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Accepted results carry Payload with RejectionKind None; rejections carry kind, field and
    /// reason with a null Payload.
    /// </summary>
    public sealed record FeedbackSanitizeResult(
        bool Accepted,
        SanitizedFeedbackReport? Payload,
        FeedbackRejectionKind RejectionKind,
        string? RejectionReason,
        string? Field)
    {
        public static FeedbackSanitizeResult Ok(SanitizedFeedbackReport payload)
            => new(true, payload, FeedbackRejectionKind.None, null, null);

        public static FeedbackSanitizeResult Reject(FeedbackRejectionKind kind, string field, string reason)
            => new(false, null, kind, reason, field);
    }

    public static class FeedbackSanitizer
    {
        public const int TitleMaxLength = 200;
        public const int DescriptionMaxLength = 4000;
        public const int BenefitMaxLength = 2000;
        public const int AreaMaxLength = 100;

        /// <summary>
        /// Each scan is limited to 250 ms. DetectSecret catches the timeout and treats the text as
        /// a secret rather than letting it through.
        /// </summary>
        private static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(250);
        private const RegexOptions Opts = RegexOptions.Compiled | RegexOptions.CultureInvariant;

        private static readonly Regex AwsKeyRegex = new(
            @"\b(?:AKIA|ASIA|AGPA|AIDA|AROA|AIPA|ANPA|ANVA)[0-9A-Z]{16}\b",
            Opts, MatchTimeout);

        private static readonly Regex JwtRegex = new(
            @"eyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{6,}\.[A-Za-z0-9_-]{6,}",
            Opts, MatchTimeout);

        private static readonly Regex BearerRegex = new(
            @"\bbearer\s+[A-Za-z0-9._~+/-]{20,}=*",
            RegexOptions.IgnoreCase | Opts, MatchTimeout);

        private static readonly Regex PrivateKeyRegex = new(
            @"-----BEGIN (?:[A-Z0-9 ]+ )?PRIVATE KEY-----",
            Opts, MatchTimeout);

        private static readonly Regex LongHexRegex = new(
            @"\b[0-9a-fA-F]{40,}\b",
            Opts, MatchTimeout);

        // Run of 40+ chars from the base64 alphabet, optionally ended by up to two
        // '=' padding characters (so the run is matched as one unit).
        private static readonly Regex LongBase64Regex = new(
            @"[A-Za-z0-9+/]{40,}={0,2}",
            Opts, MatchTimeout);

        /// <summary>
        /// These four patterns reject on any match. Hex and base64 runs need a further check on
        /// each match, so they are scanned separately afterwards.
        /// </summary>
        private static readonly (string Reason, Regex Pattern)[] SecretPatterns =
        {
            ("AWS access key", AwsKeyRegex),
            ("JWT", JwtRegex),
            ("bearer token", BearerRegex),
            ("PEM private key", PrivateKeyRegex),
        };

        /// <summary>
        /// The steps run in this order: trim, require a title, check length limits, then scan for
        /// secrets. The first failure found is the only one reported.
        /// </summary>
        public static FeedbackSanitizeResult Sanitize(FeedbackReportInput input)
        {
            // Null input is treated as all fields empty, so it is rejected as EmptyPayload on
            // Title instead of throwing.
            input ??= new FeedbackReportInput(null, null, null, null);

            // Empty / whitespace-only inputs are assumed to be missing in this pass.
            // We trim before sanitizing so the caller can trust the returned payload
            // is what should be sent (no trailing whitespace, no leading whitespace).
            var title = (input.Title ?? "").Trim();
            var description = (input.Description ?? "").Trim();
            var benefit = (input.Benefit ?? "").Trim();
            var area = (input.Area ?? "").Trim();

            // Only the title is required. An empty description, benefit or area passes through as
            // an empty string.
            if (title.Length == 0)
                return FeedbackSanitizeResult.Reject(FeedbackRejectionKind.EmptyPayload, "Title", "Report has no title.");

            (string Value, string Field, int Max)[] fields =
            {
                (title, "Title", TitleMaxLength),
                (description, "Description", DescriptionMaxLength),
                (benefit, "Benefit", BenefitMaxLength),
                (area, "Area", AreaMaxLength),
            };

            // Every length check runs before any scan, so an overlong field reports FieldTooLong
            // even if it also holds a secret. This also keeps the regexes from ever seeing text
            // longer than the limits.
            foreach (var (value, field, max) in fields)
            {
                if (value.Length > max)
                    return FeedbackSanitizeResult.Reject(
                        FeedbackRejectionKind.FieldTooLong, field,
                        $"Field '{field}' is {value.Length} characters, over the {max}-character limit.");
            }

            // Fields are scanned in the order Title, Description, Benefit, Area, and the first hit
            // names the field.
            foreach (var (value, field, _) in fields)
            {
                var secret = DetectSecret(value);
                if (secret != null)
                    return FeedbackSanitizeResult.Reject(
                        FeedbackRejectionKind.PossibleSecret, field,
                        $"Field '{field}' looks like it contains a secret ({secret}) — refusing to send it off the machine.");
            }

            return FeedbackSanitizeResult.Ok(new SanitizedFeedbackReport(title, description, benefit, area));
        }

        /// <param name="text">Text to scan. Callers can pass null.</param>
        /// <returns>A short reason string when a secret-looking pattern matched, or null when none did.</returns>
        public static string? DetectSecret(string? text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            // The timeout handler covers all three passes, so a timeout in any of them yields
            // "unscannable content".
            try
            {
                foreach (var (reason, pattern) in SecretPatterns)
                {
                    if (pattern.IsMatch(text))
                        return reason;
                }

                // A 40-char hex run passes and a 41- or 64-char run is flagged. A 40-char hex run
                // that mixes cases still reaches the base64 pass below and can be flagged there.
                foreach (Match m in LongHexRegex.Matches(text))
                {
                    if (LooksLikeSecretHex(m.Value))
                        return "long hex run";
                }

                // A 45-char run of only lower-case letters is not flagged. The same length mixing
                // digits with both cases, or ending in '=', is flagged.
                foreach (Match m in LongBase64Regex.Matches(text))
                {
                    if (LooksLikeBase64Payload(m.Value))
                        return "long base64 run";
                }

                return null;
            }
            catch (RegexMatchTimeoutException)
            {
                // Refuse-by-default on degenerate input: anything that takes too long to
                // scan is treated as suspicious.
                return "unscannable content";
            }
        }

        /// <summary>
        /// A hex run of exactly 40 chars is most likely a git commit hash and is not flagged.
        /// The <see cref="LongHexRegex"/> already restricted candidates to >= 40 hex chars.
        /// </summary>
        private static bool LooksLikeSecretHex(string run)
        {
            // Other runs of 40+ hex chars may be hashed tokens or keys, so they are flagged.
            return run.Length != 40;
        }

        /// <summary>
        /// <see cref="LongBase64Regex"/> found a run of 40+ chars from the base64 alphabet.
        /// The run is flagged when it carries '=' padding, or when it mixes digits, lower-case
        /// and upper-case letters: real base64-encoded material is generally dense and mixed,
        /// whereas identifiers and prose stuck together are dominated by lower-case letters.
        /// </summary>
        private static bool LooksLikeBase64Payload(string run)
        {
            var hasDigit = false;
            var hasLower = false;
            var hasUpper = false;
            foreach (var ch in run)
            {
                // '=' can only appear as trailing padding in a match, so any '=' means a padded
                // run.
                if (ch == '=')
                    return true;
                if (ch is >= '0' and <= '9')
                    hasDigit = true;
                else if (ch is >= 'a' and <= 'z')
                    hasLower = true;
                else if (ch is >= 'A' and <= 'Z')
                    hasUpper = true;
            }

            return hasDigit && hasLower && hasUpper;
        }
    }
}
