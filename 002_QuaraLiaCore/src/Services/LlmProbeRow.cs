namespace QuaraLia.Core.Services;

/// <summary>
/// One <c>llm.probe</c> result row: role, cognit label, provider name and
/// machine id, the provider endpoint, the exact model id, and the probe
/// outcome (whether it answered, round-trip time, whether the model is
/// present, and the reason).
/// </summary>
public sealed record LlmProbeRow(
    string Role,
    string CognitLabel,
    string ProviderName,
    string MachineId,
    string Endpoint,
    string ModelId,
    bool? Answered,
    long? RttMs,
    bool? ModelPresent,
    string Reason);
