#nullable enable
using System;

namespace QuaraLia.Core.Models;

/// <summary>
/// Reusable model profile: provider and model, generation parameters and an optional
/// system-prompt override. Values left null inherit from the provider/profile defaults.
/// </summary>
public class Cognit
{
    /// <summary>
    /// Empty until assigned. ComputeId yields the same 12-character id for the same provider/model
    /// pair, so a profile id stays stable across saves.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";

    public string ProviderId { get; set; } = "";
    public string ModelId { get; set; } = "";

    /// <summary>
    /// Null inherits the provider/profile default instead of sending an explicit value.
    /// </summary>
    public float? Temperature { get; set; }
    public int? MaxTokens { get; set; }
    /// <summary>Max context window in tokens. Null = not set.</summary>
    public int? ContextWindowTokens { get; set; }
    /// <summary>
    /// System prompt used verbatim when set. This is the per-Cognit override.
    /// </summary>
    public string? SystemPromptOverride { get; set; }

    /// <summary>
    /// Deterministic stable id from the pair: first 12 hex chars of
    /// SHA-256("{providerId}:{modelId}").
    /// </summary>
    public static string ComputeId(string providerId, string modelId)
        => Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
               System.Text.Encoding.UTF8.GetBytes($"{providerId}:{modelId}"))).Substring(0, 12);
}
