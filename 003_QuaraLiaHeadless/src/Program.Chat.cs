using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Headless;

internal static partial class Program
{
    /// <summary>
    /// Reads the user's ignored build-warning codes with a raw top-level read of the settings
    /// file, like <see cref="ReadStartupGuardHealthyMinutes"/>. A missing, garbled or wrong-typed
    /// array yields the <see cref="AppSettings"/> default.
    /// </summary>
    internal static IReadOnlyList<string> ReadIgnoredBuildWarningCodes()
    {
        try
        {
            var settingsPath = new SettingsService().SettingsFilePath;
            if (!File.Exists(settingsPath))
            {
                return new AppSettings().IgnoredBuildWarningCodes;
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(settingsPath));
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty("ignoredBuildWarningCodes", out var element)
                || element.ValueKind != JsonValueKind.Array)
            {
                return new AppSettings().IgnoredBuildWarningCodes;
            }

            // A present but empty array returns an empty list, which overrides the default.
            // Non-string and blank entries are dropped, duplicates are kept, and file order is
            // preserved.
            var values = new System.Collections.Generic.List<string>();
            foreach (var item in element.EnumerateArray())
            {
                if (item.ValueKind == JsonValueKind.String && item.GetString() is { } text && !string.IsNullOrWhiteSpace(text))
                {
                    values.Add(text);
                }
            }

            return values;
        }
        catch
        {
            // Best-effort: an unreadable settings file falls back to the default.
        }

        return new AppSettings().IgnoredBuildWarningCodes;
    }

    /// <summary>
    /// Reads the persisted auto-approve-plans setting with a raw top-level read of the settings
    /// file, like <see cref="ReadStartupGuardHealthyMinutes"/>. A missing or non-boolean value
    /// yields the <see cref="AppSettings"/> default.
    /// </summary>
    internal static bool ReadAutoApprovePlans()
    {
        var fallback = new AppSettings().AutoApprovePlans;
        try
        {
            var settingsPath = new SettingsService(settingsDirOverride: null).SettingsFilePath;
            if (!File.Exists(settingsPath))
            {
                return fallback;
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(settingsPath));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("autoApprovePlans", out var element)
                && element.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return element.GetBoolean();
            }
        }
        catch
        {
            // Best-effort: an unreadable settings file leaves the default.
        }

        return fallback;
    }

    /// <summary>
    /// Same raw top-level read as ReadAutoApprovePlans. A missing file, a missing or non-boolean
    /// value, or any read or parse failure yields the AppSettings default.
    /// </summary>
    internal static bool ReadSecretaryAutoCancelStaleProposals()
    {
        var fallback = new AppSettings().SecretaryAutoCancelStaleProposals;
        try
        {
            var settingsPath = new SettingsService(settingsDirOverride: null).SettingsFilePath;
            if (!File.Exists(settingsPath))
            {
                return fallback;
            }

            using var document = JsonDocument.Parse(File.ReadAllBytes(settingsPath));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("secretaryAutoCancelStaleProposals", out var element)
                && element.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                return element.GetBoolean();
            }
        }
        catch
        {
        }

        return fallback;
    }

    /// <summary>
    /// Builds the secretary that watches this node's main-chat turns, only when host.json's
    /// secretaryObservationEnabled is on; each pass reads the flag again, so turning it off later
    /// leaves the secretary dormant. The stale-proposal recheck follows the user's
    /// secretaryAutoCancelStaleProposals setting. Returns null when the flag is off or when
    /// construction throws.
    /// </summary>
    internal static SecretaryService? TryStartSecretary(
        string meshDir, ChatHistoryService history, BacklogService backlog, string claudeExePath)
    {
        if (!HostConfig.ReadSecretaryObservationEnabled(meshDir))
        {
            HeadlessFileLog.Echo("secretary: observation off (host.json secretaryObservationEnabled)");
            return null;
        }

        try
        {
            var (_, llmRouter) = RoleRoutingDiskReader.BuildRouter(new SettingsService());
            var classifier = new SecretaryClassifier(llmRouter, new RolePromptService(),
                async (prompt, system, ct) => await new ClaudeCliService { ClaudeExePath = claudeExePath }
                    .RunOneShotAsync(prompt, system, ct).ConfigureAwait(false) ?? "");
            var journal = new SecretaryJournalService();
            // Findings become secretary todos and backlog proposals, which the staleness recheck and
            // team.promoteProposal act on.
            var writer = new SecretaryDebtWriter(new ProjectTodoReader(new TodoStorageService()), backlog, journal,
                new SecretaryPassStatsStore(), chatId => history.Load(chatId)?.ProjectPath ?? "",
                enableTodoMaterialization: true, enableBacklogMaterialization: true);
            var secretary = new SecretaryService(history, new SecretaryCursorStore(), journal, classifier,
                observationEnabled: () => HostConfig.ReadSecretaryObservationEnabled(meshDir),
                debtWriter: writer,
                completeMaterializedItem: writer.TryCompleteMaterializedItem,
                coldStore: new SecretaryColdCatchUpStore(),
                cancelMaterializedProposal: writer.TryCancelMaterializedProposal,
                autoCancelEnabled: ReadSecretaryAutoCancelStaleProposals,
                stalenessCandidates: writer.FindStaleProposalCandidates,
                stalenessTodoCandidates: writer.FindStaleTodoCandidates,
                retireMaterializedTodo: writer.TryRetireMaterializedTodo);
            secretary.Start();
            HeadlessFileLog.Echo("secretary: observing chat turns");
            return secretary;
        }
        catch (Exception ex)
        {
            HeadlessFileLog.Echo($"secretary: failed to start — {ex.Message}");
            return null;
        }
    }
}
