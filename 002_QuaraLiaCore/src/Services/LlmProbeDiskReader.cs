using System.Collections.Generic;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Disk-backed <c>llm.probe</c> input for a hostless caller. Builds the
/// <see cref="LlmProbeRow"/> list from <c>settings.json</c> loaded from an
/// explicit settings directory instead of an already loaded host service.
///
/// A present but unreadable <c>settings.json</c> is refused structurally
/// (<see cref="SettingsLoadFailedException"/>) rather than answered with
/// defaults — the assignments reported are what is actually configured.
/// </summary>
public static class LlmProbeDiskReader
{
    public static IReadOnlyList<LlmProbeRow> Build(string settingsDir, string? roleFilter = null)
    {
        return Build(new SettingsService(settingsDir), roleFilter);
    }

    /// <summary>
    /// Seam for unit tests: takes an already-constructed SettingsService so a
    /// caller can pin load behavior without depending on a real machine layout.
    /// </summary>
    internal static IReadOnlyList<LlmProbeRow> Build(SettingsService settingsService, string? roleFilter = null)
    {
        // The load failure is raised as an exception, so a caller never receives rows built from
        // default settings.
        if (!settingsService.TryLoad(out AppSettings settings, out string? loadError))
        {
            // An empty path falls back to the bare file name so the message still names what to
            // fix.
            string location = string.IsNullOrEmpty(settingsService.SettingsFilePath)
                ? "settings.json"
                : settingsService.SettingsFilePath;
            throw new SettingsLoadFailedException(
                $"Refusing to report llm.probe: settings.json at '{location}' is present but could not " +
                $"be loaded ({loadError ?? "unknown load error"}). The assignments shown would be defaults, " +
                "not what is configured. Fix or remove the file, then retry.");
        }

        // These registries are new and built only from the loaded snapshot. A running host's
        // registries are never touched here.
        var teamCognits = new CognitRegistry(settingsService, settings, new ImmediateUiDispatcher());
        var teamProviders = new OpenAiProviderRegistry(settingsService, settings);
        return LlmProbeService.BuildRows(teamCognits, teamProviders, roleFilter);
    }
}
