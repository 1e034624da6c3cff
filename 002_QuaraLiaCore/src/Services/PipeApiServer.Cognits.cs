/*
 * Pipe API handlers that validate JSON payloads and mutate three stores: the provider registry,
 * the cognit registry and its role assignments. Every handler first checks that the service it
 * needs is wired, throwing InvalidOperationException when it is not, and reports caller mistakes
 * as ArgumentException. Provider writes go through a fixed chain of guards: key-value rejection,
 * field parsing, machineId resolution, allowPrivateNetwork arming rules and secret-name-to-origin
 * pairing. Only after that are non-blocking warnings collected and the change committed through
 * MutateOnUiAsync. Reads project registry objects into anonymous payloads, and the stats and call
 * views read a freshly constructed CognitCallLedger on each request.
 */
using System.Text.Json;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Pipe API methods for the cognit registry, the LLM role router, and the provider
/// registry — the backend layer under the visual Executor + Cognits settings UI, exposed
/// so "what model will role X use and why" is answerable without opening the screen.
///
/// These methods never read or return an API key VALUE. providers.* manage the
/// credentials only BY NAME — apiKeySecretName is the secret name, and the actual value
/// stays in the Secret Vault (UI-only). Key values sent as apiKey or apiKeySecretValue
/// are rejected outright.
/// </summary>
public sealed partial class PipeApiServer
{
    /// <summary>
    /// providers.add — validate, then commit through the UI dispatcher.
    /// </summary>
    internal async Task<object?> HandleProvidersAdd(JsonElement p)
    {
        // The pattern match both tests for null and captures a non-null local, so later steps use
        // the same instance even if the field changes meanwhile.
        if (_providerRegistry is not { } registry)
            throw new InvalidOperationException("OpenAiProviderRegistry not configured");

        // Runs before any field is read, so a payload carrying a key value is refused even when
        // the rest of it is also invalid.
        RejectKeyValueInput(p);

        var name = GetString(p, "name");
        if (string.IsNullOrWhiteSpace(name))
            throw new ArgumentException("name is required");
        var endpoint = GetString(p, "apiEndpoint");
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new ArgumentException("apiEndpoint is required");

        // Missing defaultModelId and apiKeySecretName become empty strings, and enabled is read
        // with true as its third argument; the endpoint is stored in the trimmed form
        // ValidateApiEndpoint returns.
        var provider = new OpenAiProvider
        {
            Name = name.Trim(),
            ApiEndpoint = ValidateApiEndpoint(endpoint),
            DefaultModelId = GetString(p, "defaultModelId")?.Trim() ?? "",
            ApiKeySecretName = GetString(p, "apiKeySecretName")?.Trim() ?? "",
            Enabled = GetBool(p, "enabled", true)
        };

        // Temperature and maxTokens are assigned only when supplied; out-of-range values throw
        // inside the parsers, so nothing is saved in that case.
        if (ParseTemperature(p) is { } temp) provider.Temperature = temp;
        if (ParseMaxTokens(p) is { } max) provider.MaxTokens = max;

        // Warnings never block the save; they travel back in the response next to the updated
        // provider list.
        var warnings = new List<string>();

        // machineId, when present, must be a string or null; null / "" means a direct provider.
        if (p.TryGetProperty("machineId", out var machineIdElement) &&
            machineIdElement.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
        {
            throw new ArgumentException(
                "machineId must be a string (or null / \"\" for a direct provider)");
        }
        // The JSON kind was checked just above, so only a string or null reaches ResolveMachineId;
        // the first argument tells it whether a non-blank node id was supplied.
        var machineId = GetString(p, "machineId");
        provider.MachineId = ProviderNodeEditor.ResolveMachineId(
            !string.IsNullOrWhiteSpace(machineId), machineId);

        // A node-bound provider never keeps allowPrivateNetwork, and a direct one cannot
        // have it armed through the API.
        ApplyAllowPrivateNetwork(p, provider, warnings);

        // An added provider has no prior arming, so false is passed; this catches a direct
        // provider that still ends up with AllowPrivateNetwork true after
        // ApplyAllowPrivateNetwork.
        RejectArmedDirectProvider(provider, false);

        // The new provider is not in the registry yet, so a non-empty secret name passes only if
        // some existing provider already pairs that name with the same endpoint origin.
        RejectUnknownSecretBinding(registry, provider);
        WarnIfNotConfigured(provider, warnings);
        // Both warning checks run on the final field values, after every validation has passed.
        WarnIfEndpointRejectedByTransport(provider, warnings);

        // The response includes the new id and a fresh projection of every provider, including the
        // one just added.
        await MutateOnUiAsync(() => registry.Add(provider));
        return new { id = provider.Id, providers = registry.GetAll().Select(MapProvider).ToArray(), warnings };
    }

    /// <summary>providers.update — partial update by id; only supplied fields change.
    /// Mirrors <see cref="HandleProvidersAdd"/>'s content rules.</summary>
    internal async Task<object?> HandleProvidersUpdate(JsonElement p)
    {
        if (_providerRegistry is not { } registry)
            throw new InvalidOperationException("OpenAiProviderRegistry not configured");

        RejectKeyValueInput(p);

        var id = GetString(p, "id");
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("id is required");

        // An unknown id is a caller error here; nothing has been changed at this point.
        var provider = registry.GetById(id)
            ?? throw new ArgumentException(
                $"Unknown provider id '{id}'");

        // Was the provider ALREADY direct + armed before this update? Captured before any
        // mutation: a payload that switches machineId to a node, or retargets apiEndpoint,
        // must NOT inherit the arming decided for the old direct endpoint.
        var wasArmedDirect = provider.AllowPrivateNetwork &&
            string.IsNullOrWhiteSpace(provider.MachineId);
        // Kept so the endpoint origin can be compared after the payload is applied; see the
        // RejectArmedDirectProvider call below.
        var originalEndpoint = provider.ApiEndpoint;

        var warnings = new List<string>();

        // Only a string value applies; a name sent as null, a number or another kind is silently
        // ignored rather than refused, while a blank string throws.
        if (p.TryGetProperty("name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String)
        {
            var name = nameElement.GetString();
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("name cannot be blank");
            provider.Name = name.Trim();
        }
        if (p.TryGetProperty("apiEndpoint", out var endpointElement) &&
            endpointElement.ValueKind == JsonValueKind.String)
        {
            var endpoint = endpointElement.GetString();
            if (string.IsNullOrWhiteSpace(endpoint))
                throw new ArgumentException("apiEndpoint cannot be blank");
            // Same absolute http/https check as on add; a non-string apiEndpoint is ignored and
            // the old endpoint stays.
            provider.ApiEndpoint = ValidateApiEndpoint(endpoint);
        }
        if (p.TryGetProperty("defaultModelId", out var modelElement) &&
            modelElement.ValueKind == JsonValueKind.String)
        {
            // An empty string is allowed and clears the default model.
            provider.DefaultModelId = modelElement.GetString()?.Trim() ?? "";
        }
        if (p.TryGetProperty("apiKeySecretName", out var secretElement) &&
            secretElement.ValueKind == JsonValueKind.String)
        {
            // An empty string clears the secret binding, which RejectUnknownSecretBinding always
            // accepts, for example when turning the provider into a keyless one.
            provider.ApiKeySecretName = secretElement.GetString()?.Trim() ?? "";
        }
        // Only true or false apply; any other JSON kind leaves Enabled unchanged.
        if (p.TryGetProperty("enabled", out var enabledElement) &&
            enabledElement.ValueKind is JsonValueKind.True or JsonValueKind.False)
        {
            provider.Enabled = enabledElement.GetBoolean();
        }
        if (ParseTemperature(p) is { } temp) provider.Temperature = temp;
        if (ParseMaxTokens(p) is { } max) provider.MaxTokens = max;

        // Absent = leave as is; explicit null or "" clears the node.
        if (p.TryGetProperty("machineId", out var machineIdElement))
        {
            if (machineIdElement.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
            {
                throw new ArgumentException(
                    "machineId must be a string (or null / \"\" to unbind the provider from its node)");
            }
            // A JSON null is turned into a null C# string, and ResolveMachineId then gets false as
            // its first argument, so null and "" behave alike and unbind the node.
            var rawMachineId = machineIdElement.ValueKind == JsonValueKind.String
                ? machineIdElement.GetString()
                : null;
            provider.MachineId = ProviderNodeEditor.ResolveMachineId(
                !string.IsNullOrWhiteSpace(rawMachineId), rawMachineId);
        }

        // machineId is resolved before this call, so binding to a node in the same payload exempts
        // the provider from the direct-provider refusal; passing wasArmedDirect lets an already
        // armed direct provider resend allowPrivateNetwork:true without error.
        ApplyAllowPrivateNetwork(p, provider, warnings, wasArmedDirect);
        RejectArmedDirectProvider(provider, wasArmedDirect, !SameEndpointOrigin(originalEndpoint, provider.ApiEndpoint));

        // This runs on every update, so changing the endpoint while keeping a secret name needs a
        // provider that pairs that name with the new origin.
        RejectUnknownSecretBinding(registry, provider);
        WarnIfNotConfigured(provider, warnings);
        WarnIfEndpointRejectedByTransport(provider, warnings);

        // Result-checked: a provider deleted between GetById and the UI hop must not be
        // reported as updated.
        var updated = false;
        // The flag is set inside the lambda, so it reflects registry.Update's result only once
        // MutateOnUiAsync has completed.
        await MutateOnUiAsync(() => { updated = registry.Update(provider); });
        if (!updated)
        {
            throw new ArgumentException(
                $"Provider '{id}' disappeared before the update was applied — nothing was changed. " +
                $"It was removed concurrently (providers.remove); re-create it with providers.add.");
        }
        // Unlike add, the response carries no id field; the caller already supplied it.
        return new { providers = registry.GetAll().Select(MapProvider).ToArray(), warnings };
    }

    /// <summary>
    /// Each projected provider triggers its own ProbeConfigured call, so listing N providers runs N
    /// probes.
    /// </summary>
    private object MapProvider(OpenAiProvider p) => new
    {
        // Non-sensitive projection: apiKeyReference carries the secret NAME only; no key
        // value is derivable from this payload.
        id = p.Id,
        name = p.Name,
        apiEndpoint = p.ApiEndpoint,
        defaultModelId = p.DefaultModelId,
        enabled = p.Enabled,
        machineId = p.MachineId,
        apiKeyReference = p.ApiKeySecretName,
        temperature = p.Temperature,
        maxTokens = p.MaxTokens,
        allowPrivateNetwork = p.AllowPrivateNetwork,
        // Whether the provider is actually usable right now. null when no OpenAI service
        // is wired, so "unknown" is never reported as a definite false.
        configured = ProbeConfigured(p)
    };

    /// <summary>
    /// Returns a tri-state: the service's answer, or null when no service is wired or the probe
    /// throws.
    /// </summary>
    private bool? ProbeConfigured(OpenAiProvider p)
    {
        if (_openAiService is not { } service) return null;
        try
        {
            return service.IsProviderConfigured(p);
        }
        catch (Exception ex)
        {
            // The exception is logged and swallowed, so a failing probe cannot fail an add, update
            // or list response.
            CoreDiagnostics.Log("PIPE_API",
                $"providers.*: configured probe threw for provider '{p.Id}' " +
                $"({ex.GetType().Name}: {ex.Message}) — reported as unknown.");
            return null;
        }
    }

    /// <summary>
    /// Warns when a saved provider's credential cannot resolve. Only flags a definite
    /// false — an unknown (unwired) probe changes nothing.
    /// </summary>
    private void WarnIfNotConfigured(OpenAiProvider provider, List<string> warnings)
    {
        // The pattern returns for both true and null; only a definite false goes on to produce a
        // warning.
        if (ProbeConfigured(provider) is not (false)) return;
        var reason = OpenAiCompatibleService.DescribeUnconfigured(provider);
        warnings.Add($"provider saved but NOT usable ({reason}) — every call routed to it " +
                     $"falls back to Claude");
    }

    /// <summary>
    /// Warns when the direct-HTTP transport would refuse the stored endpoint, so the
    /// operator learns at save time rather than at the first broken call. Node providers
    /// are skipped.
    /// </summary>
    private static void WarnIfEndpointRejectedByTransport(OpenAiProvider provider, List<string> warnings)
    {
        // Node-bound providers return at once because the direct-HTTP check does not apply to
        // them.
        if (!string.IsNullOrWhiteSpace(provider.MachineId))
            return;
        // A non-null result from ValidateEndpoint means the endpoint is accepted; only a null
        // result goes on to add the warning.
        if (OpenAiCompatibleService.ValidateEndpoint(provider.ApiEndpoint, provider.AllowPrivateNetwork) != null)
            return;
        warnings.Add(
            $"apiEndpoint '{provider.ApiEndpoint}' is stored but the direct-HTTP transport REJECTS it, so every call " +
            "routed to this provider fails with \"invalid endpoint URL\" — https is required for public hosts, and a " +
            "private/loopback address needs allowPrivateNetwork, which can only be armed in Settings → Providers " +
            "(or bind the provider to a node with machineId)");
    }

    /// <summary>
    /// Key values are rejected outright; the vault is UI-only.
    /// </summary>
    private static void RejectKeyValueInput(JsonElement p)
    {
        // TryGetProperty throws on an element that is not an object, so an absent or null payload
        // is skipped here; there is nothing to reject.
        if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return;
        // The key's presence alone is enough to throw, whatever its value, even null or an empty
        // string.
        if (p.TryGetProperty("apiKey", out _) || p.TryGetProperty("apiKeySecretValue", out _))
        {
            throw new ArgumentException(
                "API key values are not accepted via the API; the vault is UI-only. " +
                "Pass apiKeySecretName to reference an existing entry.");
        }
    }

    private static string ValidateApiEndpoint(string endpoint)
    {
        var trimmed = endpoint.Trim();
        // && binds tighter than ||, so this reads: parsing failed, or the scheme is neither http
        // nor https; a relative "/v1" or an ftp URL is refused.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("apiEndpoint must be an absolute http:// or https:// URL");
        }
        // The trimmed input is stored as typed rather than the normalized Uri text, so casing and
        // any explicit default port are kept.
        return trimmed;
    }

    /// <summary>
    /// Applies an explicit allowPrivateNetwork value. Enabling it for a direct provider is
    /// refused unless the provider was already armed and direct before this update
    /// (<paramref name="wasArmedDirect"/>); for node providers the flag is ignored with a
    /// warning.
    /// </summary>
    private static void ApplyAllowPrivateNetwork(
        JsonElement p, OpenAiProvider provider, List<string> warnings, bool wasArmedDirect = false)
    {
        // A null result means the field was not supplied, and the stored flag is then left as it
        // is.
        switch (GetNullableBool(p, "allowPrivateNetwork"))
        {
            case { } allow:
                // Example: an add with allowPrivateNetwork:true and no machineId throws here, but
                // the same payload with a machineId passes, because MachineId was already
                // resolved.
                if (allow && !wasArmedDirect && string.IsNullOrWhiteSpace(provider.MachineId))
                {
                    throw new ArgumentException(
                        "allowPrivateNetwork cannot be enabled through the API for a direct provider — it disarms " +
                        "the private-network guard for the endpoint you just supplied. Enable it in Settings → " +
                        "Providers, or bind the provider to a node with machineId.");
                }
                // The value is stored even for a node provider; the warning only tells the caller
                // that it has no effect there.
                provider.AllowPrivateNetwork = allow;
                if (!string.IsNullOrWhiteSpace(provider.MachineId))
                    warnings.Add("allowPrivateNetwork is ignored for node providers");
                break;
            case null:
                break;
        }
    }

    /// <summary>
    /// A direct-routing provider must not end up with allowPrivateNetwork=true through the
    /// API. The one exception: <paramref name="wasArmedDirect"/> — the provider was already
    /// direct + armed before this update and its endpoint origin is unchanged.
    /// </summary>
    private static void RejectArmedDirectProvider(
        OpenAiProvider provider, bool wasArmedDirect, bool endpointRetargeted = false)
    {
        // Only a direct provider whose flag is still true after the payload continues past this
        // point.
        if (!provider.AllowPrivateNetwork || !string.IsNullOrWhiteSpace(provider.MachineId))
            return;

        if (wasArmedDirect && !endpointRetargeted)
            return; // the guard stays knowingly armed for the same endpoint it already had

        // Armed before, but the endpoint origin moved: a separate message points the caller to
        // sending allowPrivateNetwork:false in the same call.
        if (wasArmedDirect)
        {
            throw new ArgumentException(
                "apiEndpoint cannot be changed through the API while allowPrivateNetwork " +
                "is enabled on this direct provider — the private-network guard was armed in Settings for the " +
                "endpoint this provider HAD, and moving it here would carry that disarmed state to an address " +
                "supplied by the caller. Send allowPrivateNetwork:false in the same call, or change the endpoint " +
                "in Settings → Providers.");
        }

        // Reached when the provider was not armed-direct before, for example a node provider
        // unbound via machineId while its stored flag stayed true.
        throw new ArgumentException(
            "allowPrivateNetwork cannot be left enabled on a direct provider through the API — it disarms " +
            "the private-network guard for this provider's endpoint. Send allowPrivateNetwork:false together " +
            "with the machineId change, or arm it in Settings → Providers.");
    }

    /// <summary>
    /// Endpoint+credential pairing through the API: apiKeySecretName names a vault entry,
    /// and that name must already be paired with this endpoint's origin by an existing
    /// provider. Empty name is always allowed: keyless local bridges leave it blank.
    /// </summary>
    private static void RejectUnknownSecretBinding(OpenAiProviderRegistry registry, OpenAiProvider provider)
    {
        // Names are trimmed here and compared case-insensitively below, so " Key " and "key" match
        // the same vault entry.
        var secretName = provider.ApiKeySecretName?.Trim() ?? "";
        if (secretName.Length == 0) return;

        // Computed only for the error message; the match itself uses SameEndpointOrigin.
        var endpointOrigin = EndpointOrigin(provider.ApiEndpoint);
        // The first provider with the same name and origin ends the check; without one, the loop
        // falls through to the throw.
        foreach (var other in registry.GetAll())
        {
            var otherName = other.ApiKeySecretName?.Trim() ?? "";
            if (string.Equals(otherName, secretName, StringComparison.OrdinalIgnoreCase) &&
                SameEndpointOrigin(other.ApiEndpoint, provider.ApiEndpoint))
            {
                return;
            }
        }

        throw new ArgumentException(
            $"apiKeySecretName '{secretName}' is not linked to '{endpointOrigin}' by any existing provider, " +
            $"and the API cannot create that link — it decides where a Secret Vault key is sent, so " +
            $"it stays UI-only like the key value itself. Pair the vault entry with this endpoint in " +
            $"Settings → Providers, or send apiKeySecretName:\"\" in the same call to change the " +
            $"endpoint of a keyless provider.");
    }

    // An opaque/relative endpoint gets its trimmed form as its origin.
    private static string EndpointOrigin(string? endpoint)
    {
        // A string that does not parse as an absolute URI becomes its own origin, so two such
        // strings match only when equal ignoring case.
        if (!Uri.TryCreate(endpoint?.Trim(), UriKind.Absolute, out var uri))
            return endpoint?.Trim() ?? "";
        return $"{uri.Scheme}://{uri.Host}:{uri.Port}";
    }

    private static bool SameEndpointOrigin(string? a, string? b) =>
        string.Equals(EndpointOrigin(a), EndpointOrigin(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An explicit null counts as absent, so temperature cannot be cleared through these handlers;
    /// it can only be left or replaced.
    /// </summary>
    private static float? ParseTemperature(JsonElement p)
    {
        if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ||
            !p.TryGetProperty("temperature", out var element) ||
            element.ValueKind == JsonValueKind.Null)
            return null;
        // The bounds 0 and 2 are inclusive; a quoted "0.7" is refused because the JSON kind must
        // be Number, while an integer such as 1 is accepted.
        if (element.ValueKind != JsonValueKind.Number ||
            !element.TryGetDouble(out var value) ||
            value < 0.0d || value > 2.0d)
            throw new ArgumentException("temperature must be 0..2");
        // The value is narrowed to float after range checking on the double.
        return (float)value;
    }

    private static int? ParseMaxTokens(JsonElement p)
    {
        if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ||
            !p.TryGetProperty("maxTokens", out var element) ||
            element.ValueKind == JsonValueKind.Null)
            return null;
        // The upper bound reuses PdfTextMaxChars, so changing that constant also changes which
        // maxTokens values add and provider update accept.
        const int minBound = 1, maxBound = PdfTextMaxChars;
        // TryGetInt32 fails on fractions such as 1.5 and on values outside int range, so both
        // throw the range message.
        if (element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt32(out var value) ||
            value < minBound || value > maxBound)
            throw new ArgumentException($"maxTokens must be {minBound}..{maxBound}");
        return value;
    }

    private static int? ParseContextWindowTokens(JsonElement p)
    {
        if (p.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ||
            !p.TryGetProperty("contextWindowTokens", out var element) ||
            element.ValueKind == JsonValueKind.Null)
            return null;
        // Same parsing rules as ParseMaxTokens, with a fixed ceiling of 2,000,000.
        const int minBound = 1, maxBound = 2_000_000;
        if (element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt32(out var value) ||
            value < minBound || value > maxBound)
            throw new ArgumentException($"contextWindowTokens must be {minBound}..{maxBound}");
        return value;
    }

    // ================================================================================
    // Cognits — the endpoint+model pairs roles are bound to
    // ================================================================================

    internal Task<object?> HandleCognitsList(JsonElement p)
    {
        // Each cognit is projected with its role list, so the response shows which roles would
        // change if one were removed.
        if (_cognitRegistry is not { } registry)
            throw new InvalidOperationException("CognitRegistry not configured");

        return Task.FromResult<object?>(new
        {
            cognits = registry.GetAll().Select(c => MapCognit(c, registry)).ToArray()
        });
    }

    internal Task<object?> HandleCognitsStats(JsonElement p)
    {
        // Example: windowHours 0 or missing gives 24, while 10000 is capped to 8760 (a year of
        // hours).
        var windowHours = ParsePositiveIntOrDefault(p, "windowHours", 24, 8760);
        // A new ledger is built per request, and the cutoff is computed in UTC from the clamped
        // window.
        var stats = CognitStatsService.BuildStats(
            new CognitCallLedger(null).LoadSince(DateTime.UtcNow.AddHours(-windowHours)));
        return Task.FromResult<object?>(new { windowHours, stats });
    }

    internal Task<object?> HandleCognitsCalls(JsonElement p)
    {
        // Default 50, capped at 1000; the clamped value is echoed in the response.
        var limit = ParsePositiveIntOrDefault(p, "limit", 50, 1000);
        var calls = CognitStatsService.BuildRecentCalls(new CognitCallLedger(null).LoadRecent(limit));
        return Task.FromResult<object?>(new { limit, calls });
    }

    /// <summary>A positive integer property capped at <paramref name="max"/>; anything
    /// missing, non-numeric or not positive yields <paramref name="fallback"/>.</summary>
    private static int ParsePositiveIntOrDefault(JsonElement p, string name, int fallback, int max)
    {
        // Unlike the provider field parsers, bad input falls back to the default instead of
        // throwing; even a non-object payload does.
        if (p.ValueKind != JsonValueKind.Object ||
            !p.TryGetProperty(name, out var element) ||
            element.ValueKind != JsonValueKind.Number ||
            !element.TryGetInt32(out var value) ||
            value <= 0)
            return fallback;
        return Math.Min(value, max);
    }

    internal async Task<object?> HandleCognitsAdd(JsonElement p)
    {
        if (_cognitRegistry is not { } registry)
            throw new InvalidOperationException("CognitRegistry not configured");

        var providerId = GetString(p, "providerId");
        if (string.IsNullOrWhiteSpace(providerId))
            throw new ArgumentException("providerId is required");
        var modelId = GetString(p, "modelId");
        if (string.IsNullOrWhiteSpace(modelId))
            throw new ArgumentException("modelId is required");

        // Both ids are trimmed before ComputeId, so surrounding whitespace cannot produce a second
        // id for the same pair.
        providerId = providerId.Trim();
        modelId = modelId.Trim();

        // The provider id is checked only when a provider registry is wired; without one, any
        // providerId is accepted.
        if (_providerRegistry is { } providers && providers.GetById(providerId) is null)
            throw new ArgumentException($"Unknown providerId '{providerId}'");

        var systemPromptOverride = GetString(p, "systemPromptOverride");
        var cognit = new Cognit
        {
            ProviderId = providerId,
            ModelId = modelId,
            Name = GetString(p, "name")?.Trim() ?? "",
            SystemPromptOverride = string.IsNullOrWhiteSpace(systemPromptOverride)
                ? null
                : systemPromptOverride.Trim()
        };

        // The three limits are optional; each throws on bad input before anything is committed.
        if (ParseTemperature(p) is { } temp) cognit.Temperature = temp;
        if (ParseMaxTokens(p) is { } max) cognit.MaxTokens = max;
        if (ParseContextWindowTokens(p) is { } contextWindow) cognit.ContextWindowTokens = contextWindow;

        // The id is derived from the trimmed pair, so registry.Add reports a duplicate
        // provider+model combination through its false result.
        cognit.Id = Cognit.ComputeId(providerId, modelId);

        var added = false;
        // The result is captured in the closure and read only after MutateOnUiAsync completes.
        await MutateOnUiAsync(() => { added = registry.Add(cognit); });
        if (!added)
            throw new ArgumentException("a cognit for this provider+model already exists");
        return MapCognit(cognit, registry);
    }

    internal async Task<object?> HandleCognitsRemove(JsonElement p)
    {
        if (_cognitRegistry is not { } registry)
            throw new InvalidOperationException("CognitRegistry not configured");

        var id = GetString(p, "id");
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("id is required");

        // An unknown id is not an error here: the response just reports removed=false.
        if (registry.GetById(id) is null)
            return new { removed = false };

        // The roles are read before removal, so the response can name the roles that were bound to
        // the removed cognit.
        var affectedRoles = registry.GetRolesForCognit(id);
        await MutateOnUiAsync(() => registry.Remove(id));
        return new { removed = true, affectedRoles };
    }

    /// <summary>cognits.update — partial update by id; only supplied fields change.
    /// providerId/modelId are refused because the cognit id is derived from them.</summary>
    internal async Task<object?> HandleCognitsUpdate(JsonElement p)
    {
        if (_cognitRegistry is not { } registry)
            throw new InvalidOperationException("CognitRegistry not configured");

        var id = GetString(p, "id");
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("id is required");

        var cognit = registry.GetById(id)
            ?? throw new ArgumentException($"Unknown cognit id '{id}'");

        var warnings = new List<string>();

        // The presence of either field is enough to refuse, whatever its value, before any other
        // field is applied.
        if (p.TryGetProperty("providerId", out _) || p.TryGetProperty("modelId", out _))
        {
            throw new ArgumentException(
                "providerId/modelId are not settable: the cognit id is derived from that pair (Cognit.ComputeId), " +
                "so changing either is a DIFFERENT cognit. Use cognits.remove + cognits.add instead - note that " +
                "drops every role bound to this cognit.");
        }

        if (p.TryGetProperty("name", out var nameElement) && nameElement.ValueKind == JsonValueKind.String)
        {
            var name = nameElement.GetString();
            if (string.IsNullOrWhiteSpace(name))
                throw new ArgumentException("name cannot be blank");
            cognit.Name = name.Trim();
        }
        // Uses the shared parser, so an explicit null for temperature is treated as absent,
        // whereas maxTokens below accepts null to clear it.
        if (ParseTemperature(p) is { } temp) cognit.Temperature = temp;

        // Explicit null clears the override; a value above the usual ceiling is stored
        // with a warning.
        if (p.TryGetProperty("maxTokens", out var maxElement))
        {
            if (maxElement.ValueKind == JsonValueKind.Null)
            {
                cognit.MaxTokens = null;
            }
            else
            {
                // Fractions, strings and out-of-int values are refused, and so is anything below
                // 1.
                if (maxElement.ValueKind != JsonValueKind.Number || !maxElement.TryGetInt32(out var maxTokens))
                    throw new ArgumentException("maxTokens must be a number");
                if (maxTokens < 1)
                    throw new ArgumentException("maxTokens must be positive");
                if (maxTokens > PdfTextMaxChars)
                {
                    warnings.Add($"maxTokens {maxTokens} exceeds the typical provider output ceiling and will " +
                                 "silently collapse to 8192 upstream");
                }
                cognit.MaxTokens = maxTokens;
            }
        }

        // Same 1..2,000,000 range as ParseContextWindowTokens, but here an explicit null clears
        // the stored value.
        if (p.TryGetProperty("contextWindowTokens", out var contextElement))
        {
            if (contextElement.ValueKind == JsonValueKind.Null)
            {
                cognit.ContextWindowTokens = null;
            }
            else
            {
                if (contextElement.ValueKind != JsonValueKind.Number ||
                    !contextElement.TryGetInt32(out var contextWindowTokens))
                    throw new ArgumentException("contextWindowTokens must be a number");
                if (contextWindowTokens < 1 || contextWindowTokens > 2_000_000)
                    throw new ArgumentException("contextWindowTokens must be 1..2000000");
                cognit.ContextWindowTokens = contextWindowTokens;
            }
        }

        // A whitespace-only string clears the override just like null; other JSON kinds are
        // ignored.
        if (p.TryGetProperty("systemPromptOverride", out var promptElement))
        {
            if (promptElement.ValueKind == JsonValueKind.Null)
            {
                cognit.SystemPromptOverride = null;
            }
            else if (promptElement.ValueKind == JsonValueKind.String)
            {
                var prompt = promptElement.GetString();
                cognit.SystemPromptOverride = string.IsNullOrWhiteSpace(prompt) ? null : prompt.Trim();
            }
        }

        var updated = false;
        // Same closure-captured result pattern as provider update: a false result means nothing
        // was stored.
        await MutateOnUiAsync(() => { updated = registry.Update(cognit); });
        if (!updated)
        {
            throw new ArgumentException(
                $"Cognit '{id}' disappeared before the update was applied — nothing was changed. " +
                "It was removed concurrently (cognits.remove, or providers.remove cascading to its cognits); " +
                "re-create it with cognits.add.");
        }
        return new { cognit = MapCognit(cognit, registry), warnings };
    }

    /// <summary>
    /// providerName is null when no provider registry is wired or the provider id no longer
    /// resolves.
    /// </summary>
    private object MapCognit(Cognit c, CognitRegistry registry) => new
    {
        id = c.Id,
        name = c.Name,
        providerId = c.ProviderId,
        providerName = _providerRegistry?.GetById(c.ProviderId)?.Name,
        modelId = c.ModelId,
        temperature = c.Temperature,
        maxTokens = c.MaxTokens,
        contextWindowTokens = c.ContextWindowTokens,
        systemPromptOverride = c.SystemPromptOverride,
        roles = registry.GetRolesForCognit(c.Id)
    };

    // ================================================================================
    // Roles — which cognit each LLM role is routed to
    // ================================================================================

    internal Task<object?> HandleRolesList(JsonElement p)
    {
        // Both the registry and the router are needed, because each row combines the stored
        // assignment with the router's routing verdict.
        if (_cognitRegistry is not { } registry)
            throw new InvalidOperationException("CognitRegistry not configured");
        if (_llmRouter is not { } router)
            throw new InvalidOperationException("LlmRoleRouter not configured");

        return Task.FromResult<object?>(new
        {
            roles = RoleRoutingRows.Build(registry, router, _roleBreakerState)
        });
    }

    /// <summary>roles.assign — binds a role to a cognit (or unbinds it with a null
    /// cognitId) and reports the resulting routing.</summary>
    internal async Task<object?> HandleRolesAssign(JsonElement p)
    {
        if (_cognitRegistry is not { } registry)
            throw new InvalidOperationException("CognitRegistry not configured");

        // A missing role throws before validation, and ValidateRole's return value replaces the
        // raw input.
        var role = GetString(p, "role") ?? throw new ArgumentException("role is required");
        role = ValidateRole(role);

        var cognitId = GetString(p, "cognitId");
        // A null cognitId skips the lookup and is passed through to SetRoleAssignment, which
        // unbinds the role.
        if (cognitId is not null && registry.GetById(cognitId) is null)
            throw new ArgumentException($"Unknown cognitId '{cognitId}'");

        await MutateOnUiAsync(() => registry.SetRoleAssignment(role, cognitId));

        // Read back after the mutation, so the response shows what the registry actually holds
        // rather than echoing the request.
        var assignment = registry.GetRoleAssignment(role);
        var assignedCognit = assignment?.CognitId is { } assignedId ? registry.GetById(assignedId) : null;
        var provider = _llmRouter?.GetProvider(role);
        // null when no router is wired, so an unknown routing is not reported as definitely not
        // Claude.
        bool? usesClaude = provider.HasValue ? provider.Value == LlmProvider.Claude : null;

        var warnings = new List<string>();
        // Warnings are advisory; the assignment has already been committed above.
        if (RoleRoutingRows.ExecutorAssignmentWarning(role, assignment?.CognitId) is { } executorWarning)
            warnings.Add(executorWarning);

        var unusableReason = _llmRouter?.DescribeUnusableProvider(role);
        // The unusable-provider warning is considered only when the router resolved a provider for
        // the role.
        if (provider is { } resolvedProvider &&
            RoleRoutingRows.UnusableProviderWarning(role, resolvedProvider.ToString(), unusableReason) is { } unusableWarning)
        {
            warnings.Add(unusableWarning);
        }

        return new
        {
            role,
            cognitId = assignment?.CognitId,
            cognitName = assignedCognit?.Name,
            usesClaude,
            provider = provider?.ToString(),
            model = _llmRouter?.GetResolvedModelForReport(role, provider),
            unusableReason,
            warnings
        };
    }

    internal async Task<object?> HandleRolesClear(JsonElement p)
    {
        if (_cognitRegistry is not { } registry)
            throw new InvalidOperationException("CognitRegistry not configured");

        var role = GetString(p, "role") ?? throw new ArgumentException("role is required");
        role = ValidateRole(role);

        // The registry is mutated only when an assignment exists; cleared then reports whether
        // anything was removed.
        var existed = registry.GetRoleAssignment(role) is not null;
        if (existed)
            await MutateOnUiAsync(() => registry.ClearRoleAssignment(role));

        return new { role, cleared = existed };
    }

    /// <summary>llm.probe — probes the routing verdicts, optionally for a single role.</summary>
    internal async Task<object?> HandleLlmProbe(JsonElement p)
    {
        if (_cognitRegistry is not { } cognits)
            throw new InvalidOperationException("CognitRegistry not configured");
        if (_providerRegistry is not { } providers)
            throw new InvalidOperationException("OpenAiProviderRegistry not configured");
        if (_openAiService is not { } service)
            throw new InvalidOperationException("OpenAiCompatibleService not configured");

        // A payload that is not an object yields a null role, which is passed on to the probe as
        // no role filter.
        var role = p.ValueKind == JsonValueKind.Object ? GetString(p, "role") : null;
        // CancellationToken.None is passed, so this request gives the probe no way to be
        // cancelled.
        return await LlmProbeService.ProbeVerdictsAsync(cognits, providers, service, role, CancellationToken.None);
    }
}
