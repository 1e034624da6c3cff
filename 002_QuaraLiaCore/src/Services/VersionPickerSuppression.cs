/*
 * Decides whether a version-picker suppression, stored as timestamp text, is still in force.
 */
using System;
using System.Globalization;

namespace QuaraLia.Core.Services;

public static class VersionPickerSuppression
{
    public static readonly TimeSpan MaxFutureWindow = TimeSpan.FromMinutes(60);

    /// <summary>SuppressUntil-Text mit UTC-aufloesung; mehr als 60min in der Zukunft gilt als inaktiv.</summary>
    public static bool IsSuppressActive(string fileContents, DateTime nowUtc)
    {
        if (string.IsNullOrWhiteSpace(fileContents))
            return false;
        if (!DateTime.TryParse(fileContents.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed))
            return false;
        // A timestamp without a zone is taken as UTC, and a local one is converted.
        DateTime untilUtc = parsed.Kind switch
        {
            DateTimeKind.Utc => parsed,
            DateTimeKind.Local => parsed.ToUniversalTime(),
            _ => DateTime.SpecifyKind(parsed, DateTimeKind.Utc)
        };
        // With now at 12:00 UTC, 12:30 is active, 13:01 is rejected as too far ahead, and 11:59
        // has already expired.
        if (untilUtc > nowUtc + MaxFutureWindow)
            return false;
        return nowUtc < untilUtc;
    }
}
