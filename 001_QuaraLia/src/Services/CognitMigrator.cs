using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// One-shot upgrade from the v4.x shape (flat <c>RoleModels</c> map keyed by bare model id,
/// one provider implied) to the v5 shape (per-instance <c>Cognits</c> referencing a
/// <c>OpenAiProvider</c>, with <c>RoleAssignments</c> keyed by a stable cognit id). The
/// migration is idempotent on <see cref="AppSettings.MigratedToCognits"/>; on a brand-new
/// install it simply flips the flag without writing any Cognits, since there's no legacy
/// shape to preserve.
///
/// Operates entirely on the already-loaded <see cref="AppSettings"/>.
/// </summary>
public static class CognitMigrator
{
    /// <summary>
    /// Run the migration if it hasn't already run for this profile. Mutates
    /// <paramref name="settings"/> in place and saves it when a settings service is supplied.
    /// </summary>
    public static void MigrateIfNeeded(AppSettings settings, SettingsService? settingsService)
    {
        // Guard for running only once: after the flag is set, later calls change nothing, even if
        // RoleModels is filled again.
        if (settings.MigratedToCognits) return;

        var roleModels = settings.Ollama?.RoleModels;
        // A null or empty map still sets the flag and saves, but no provider, cognit or assignment
        // is created.
        if (roleModels == null || roleModels.Count == 0)
        {
            // No legacy content — nothing to migrate. Just record that we ran.
            settings.MigratedToCognits = true;
            settingsService?.Save(settings);
            return;
        }

        // Older profiles may load these lists as null, and the Add calls below need them to exist.
        settings.OpenAiProviders ??= [];
        settings.Cognits ??= [];
        settings.RoleAssignments ??= [];

        // v4.x used a single "LocalAI" provider for everything; on v5 the same provider
        // becomes the user's built-in Ollama row. If one already exists in OpenAiProviders
        // (a partially-migrated profile, or a brand-new install where the user manually
        // added one before running), reuse it rather than creating a duplicate.
        var ollamaProvider = settings.OpenAiProviders.FirstOrDefault(p =>
            p.ApiEndpoint?.Contains("localhost:11434", StringComparison.OrdinalIgnoreCase) == true ||
            p.ApiEndpoint?.Contains("127.0.0.1:11434", StringComparison.OrdinalIgnoreCase) == true);

        // The match uses only the endpoint text, either host form with port 11434, so any provider
        // name or scheme is reused.
        if (ollamaProvider == null)
        {
            ollamaProvider = new OpenAiProvider
            {
                Id = System.Guid.NewGuid().ToString(),
                Name = "Local Ollama",
                ApiEndpoint = "http://localhost:11434/v1",
                ApiKeySecretName = "",
                Enabled = true,
                AllowPrivateNetwork = true,
            };
            settings.OpenAiProviders.Add(ollamaProvider);
        }
        else
        {
            // Reused provider — make sure its id is set (legacy installs may have rows
            // without one if the user hand-edited settings.json).
            if (string.IsNullOrEmpty(ollamaProvider.Id))
                ollamaProvider.Id = System.Guid.NewGuid().ToString();
            // Pin AllowPrivateNetwork so the user's existing local Ollama URL keeps
            // resolving - users who point Ollama at a non-loopback peer can uncheck it.
            if (!ollamaProvider.AllowPrivateNetwork)
                ollamaProvider.AllowPrivateNetwork = true;
        }

        // Two roles naming the same model share one cognit, because the second finds the id
        // already present.
        foreach (var (role, modelId) in roleModels)
        {
            // "claude" was a magic value that pointed the role at the Claude Code agent;
            // no cognit is created for it.
            if (string.Equals(modelId, "claude", StringComparison.OrdinalIgnoreCase)) continue;

            // Needs a non-empty provider id, which both branches above guarantee before this
            // point.
            var cognitId = Cognit.ComputeId(ollamaProvider.Id, modelId);
            // Don't duplicate if a user already has a cognit on this provider for this
            // exact model (e.g. a partial migration, or a hand-edited settings file).
            if (settings.Cognits.Any(c => c.Id == cognitId)) continue;

            settings.Cognits.Add(new Cognit
            {
                Id = cognitId,
                Name = modelId,
                ProviderId = ollamaProvider.Id,
                ModelId = modelId,
            });
        }

        // Port per-role assignments. Roles for which RoleModels had no entry stay un-mapped.
        foreach (var (role, modelId) in roleModels)
        {
            var isClaude = string.Equals(modelId, "claude", StringComparison.OrdinalIgnoreCase);
            var existing = settings.RoleAssignments.FindIndex(r =>
                string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase));
            // An existing assignment wins whatever its target, and the role is compared
            // case-insensitively.
            if (existing >= 0) continue; // preserve an existing assignment if one is present

            // A "claude" role is still recorded, with a null CognitId, because no cognit exists
            // for it.
            var cognitId = isClaude ? null : Cognit.ComputeId(ollamaProvider.Id, modelId);
            settings.RoleAssignments.Add(new RoleAssignment { Role = role, CognitId = cognitId });
        }

        // Clear the legacy map so it doesn't get re-imported on next load.
        settings.Ollama.RoleModels = null;

        // The flag is set only after every change above, so it is recorded only once the work has
        // run.
        settings.MigratedToCognits = true;
        settingsService?.Save(settings);
    }
}
