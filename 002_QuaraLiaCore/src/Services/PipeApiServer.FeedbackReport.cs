/*
 * Handles a feedback-report request by validating the required fields, running title, description,
 * benefit and area through the sanitiser, and checking kind and clientReportId for length and
 * secrets. It then reserves one slot in a per-day report counter kept in the shared settings. The
 * reservation happens under a lock before submitting. If the submit throws or returns null, the
 * slot is given back; either way the settings are saved, through the UI dispatcher when one is
 * available. The response echoes clientReportId so a caller can retry with it.
 */
using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public sealed partial class PipeApiServer : IDisposable
{
    private async Task<object> HandleFeedbackReportAsync(JsonElement p)
    {
        var feedbackReport = _feedbackReport ?? throw new InvalidOperationException("Feedback report service not available");
        var settings = _settings ?? throw new InvalidOperationException("Settings not available");
        var settingsService = _settingsService ?? throw new InvalidOperationException("SettingsService not available");

        string Require(string name)
        {
            var value = GetString(p, name);
            // Whitespace-only values count as missing, but the value is returned untrimmed; only
            // kind is trimmed later.
            if (value is null || value.Trim().Length <= 0)
                throw new ArgumentException(name + " is required");
            return value;
        }

        var kind = Require("kind");
        var title = Require("title");
        var description = Require("description");
        var benefit = Require("benefit");
        var area = Require("area");
        var clientReportId = GetString(p, "clientReportId");
        if (string.IsNullOrEmpty(clientReportId))
        {
            // A generated id skips the length and secret checks below, which only apply to
            // caller-supplied ids.
            clientReportId = Guid.NewGuid().ToString();
        }
        else
        {
            if (clientReportId.Length > 100)
                throw new ArgumentException($"Field 'clientReportId' is {clientReportId.Length} characters, over the 100-character limit.");
            var idSecret = FeedbackSanitizer.DetectSecret(clientReportId);
            if (idSecret is not null)
                throw new ArgumentException("Field 'clientReportId' looks like it contains a secret (" + idSecret + ") — refusing to send it off the machine.");
        }

        var confirmed = GetBool(p, "confirmed", false);
        var sanitized = FeedbackSanitizer.Sanitize(new FeedbackReportInput(title, description, benefit, area));
        // Rejects when the sanitiser refuses or gives no payload; the pattern binds payload as
        // non-null for later use.
        if (!sanitized.Accepted || sanitized.Payload is not { } payload)
            throw new ArgumentException(sanitized.RejectionReason ?? "Feedback report rejected by sanitiser.");

        var trimmedKind = kind.Trim();
        if (trimmedKind.Length > 100)
            throw new ArgumentException($"Field 'kind' is {trimmedKind.Length} characters, over the 100-character limit.");
        var kindSecret = FeedbackSanitizer.DetectSecret(trimmedKind);
        if (kindSecret is not null)
            throw new ArgumentException("Field 'kind' looks like it contains a secret (" + kindSecret + ") — refusing to send it off the machine.");

        var now = DateTime.UtcNow;
        AgentReportCounterState reserved;
        // The consent check and the counter increment share one lock, so two concurrent requests
        // cannot both pass the cap on the same count. The slot is taken before the network call,
        // so in-flight submits already count against the cap.
        lock (_feedbackCapLock)
        {
            var consent = AgentReportConsentPolicy.Evaluate(
                settings.AgentReportConsent,
                confirmed,
                settings.AgentReportDayUtc,
                settings.AgentReportCountToday,
                FeedbackReportDailyCap,
                now);
            if (!consent.IsAllowed)
                throw new ArgumentException(consent.Directive);
            // The reserved day and count are written straight into settings;
            // ReleaseReservationAsync compares against reserved.DayUtc to undo only this
            // reservation.
            reserved = AgentReportConsentPolicy.NextCounterState(settings.AgentReportDayUtc, settings.AgentReportCountToday, now);
            settings.AgentReportDayUtc = reserved.DayUtc;
            settings.AgentReportCountToday = reserved.CountToday;
        }

        async Task SaveSettingsAsync()
        {
            var dispatcher = _uiDispatcher;
            if (dispatcher is not null && dispatcher.IsAvailable)
                await dispatcher.InvokeAsync(() => { settingsService.Save(settings); }).ConfigureAwait(false);
            else
                settingsService.Save(settings);
        }

        async Task ReleaseReservationAsync()
        {
            lock (_feedbackCapLock)
            {
                // The decrement is skipped if the stored day no longer matches the reserved one,
                // so a new day's count is left alone. The count never goes below zero.
                if (settings.AgentReportDayUtc == reserved.DayUtc && settings.AgentReportCountToday > 0)
                    settings.AgentReportCountToday--;
            }
            await SaveSettingsAsync().ConfigureAwait(false);
        }

        var report = new FeedbackReport(trimmedKind, payload.Title, payload.Description, payload.Benefit, payload.Area, clientReportId);
        FeedbackReportResult? result;
        try
        {
            result = await feedbackReport.SubmitReportAsync(report, default).ConfigureAwait(false);
        }
        catch
        {
            // Any submit failure gives the slot back and persists that before rethrowing the
            // original exception.
            await ReleaseReservationAsync().ConfigureAwait(false);
            throw;
        }

        // A null result is treated as not delivered, so it is handled like a failure.
        if (result is null)
        {
            await ReleaseReservationAsync().ConfigureAwait(false);
            throw new InvalidOperationException("The feedback submit did not land (signed out, or the registry rejected it). Sign in and retry — the same clientReportId (" + clientReportId + ") is safe to reuse.");
        }

        // On success the incremented counter from the reservation is persisted.
        await SaveSettingsAsync().ConfigureAwait(false);
        return new
        {
            id = result.IssueId,
            status = result.Status,
            alreadyKnown = result.Duplicate,
            verified = result.Verified,
            clientReportId
        };
    }
}
