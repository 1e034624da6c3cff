namespace QuaraLia.Core.Services;

/// <summary>
/// Delivers a satisfied deferred commitment's text into its chat under a stable delivery id;
/// <c>triggerTurn</c> asks the chat to start a turn on it. Returns whether it was delivered.
/// </summary>
public delegate bool DeferredCommitmentDelivery(
    string chatId, string text, DateTime nowUtc, string deliveryId, bool triggerTurn, string? projectPath);
