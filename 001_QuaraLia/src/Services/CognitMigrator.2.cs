/*
 * Converts the old role-to-model map in settings into providers, cognits and role assignments, and
 * does so only once because the MigratedToCognits flag guards it. It finds or creates a provider
 * matching the loopback endpoint and adds a cognit for each model under that provider's Id. It
 * then adds an assignment for each role that has none yet. Finally it clears the old map, sets the
 * flag and saves, but only when a settings service is passed.
 */
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

public static class CognitMigrator
{
	public static void MigrateIfNeeded(AppSettings settings, SettingsService? settingsService)
	{
		if (settings.MigratedToCognits)
		{
			return;
		}

		Dictionary<string, string>? oldRoleModels = settings.Ollama?.RoleModels;
		// With nothing to convert, the flag is still set so that later startups return at the
		// first check.
		if (oldRoleModels == null || oldRoleModels.Count == 0)
		{
			settings.MigratedToCognits = true;
			settingsService?.Save(settings);
			return;
		}

		// These lists can be null in settings loaded from older data, and the steps below call
		// Add, Any and FindIndex on them.
		settings.OpenAiProviders ??= new List<OpenAiProvider>();
		settings.Cognits ??= new List<Cognit>();
		settings.RoleAssignments ??= new List<RoleAssignment>();

		OpenAiProvider? existingLocal = settings.OpenAiProviders
			.FirstOrDefault(p => p.ApiEndpoint?.Contains("localhost:11434", StringComparison.OrdinalIgnoreCase) == true
			                     || p.ApiEndpoint?.Contains("127.0.0.1:11434", StringComparison.OrdinalIgnoreCase) == true);

		OpenAiProvider localProvider;
		if (existingLocal == null)
		{
			localProvider = new OpenAiProvider
			{
				Id = Guid.NewGuid().ToString(),
				Name = "Local Ollama",
				ApiEndpoint = "http://localhost:11434/v1",
				ApiKeySecretName = "",
				Enabled = true,
				AllowPrivateNetwork = true,
			};
			settings.OpenAiProviders.Add(localProvider);
		}
		else
		{
			localProvider = existingLocal;
			// The provider needs a non-empty Id, because every cognit Id and ProviderId below is
			// derived from it.
			if (string.IsNullOrEmpty(localProvider.Id))
			{
				localProvider.Id = Guid.NewGuid().ToString();
			}

			if (!localProvider.AllowPrivateNetwork)
			{
				localProvider.AllowPrivateNetwork = true;
			}
		}

		// A cognit is added only when none has the computed Id yet, so a model shared by several
		// roles, or one migrated before, is not added twice.
		foreach (var (_, modelId) in oldRoleModels)
		{
			if (string.Equals(modelId, "claude", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}

			string cognitId = Cognit.ComputeId(localProvider.Id, modelId);
			bool alreadyExists = settings.Cognits.Any(c => c.Id == cognitId);
			if (!alreadyExists)
			{
				settings.Cognits.Add(new Cognit
				{
					Id = cognitId,
					Name = modelId,
					ProviderId = localProvider.Id,
					ModelId = modelId,
				});
			}
		}

		// A role that is already assigned, compared case-insensitively, keeps its assignment. The
		// special model id maps to a null CognitId, and any other model points at the Id computed
		// the same way as in the loop above.
		foreach (var (role, modelId) in oldRoleModels)
		{
			int existingIndex = settings.RoleAssignments.FindIndex(r => string.Equals(r.Role, role, StringComparison.OrdinalIgnoreCase));
			if (existingIndex >= 0)
			{
				continue;
			}

			string? cognitId = string.Equals(modelId, "claude", StringComparison.OrdinalIgnoreCase)
				? null
				: Cognit.ComputeId(localProvider.Id, modelId);

			settings.RoleAssignments.Add(new RoleAssignment
			{
				Role = role,
				CognitId = cognitId,
			});
		}

		// Clearing the map and setting the flag before saving makes later calls return at the top.
		if (settings.Ollama != null)
		{
			settings.Ollama.RoleModels = null;
		}

		settings.MigratedToCognits = true;
		settingsService?.Save(settings);
	}
}
