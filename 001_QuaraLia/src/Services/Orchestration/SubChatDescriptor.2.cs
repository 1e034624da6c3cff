namespace QuaraLia.Services.Orchestration;

/// <summary>
/// A lightweight, orchestration-owned view of one running ad-hoc chat / sub-chat.
/// Carries only the fields the hub's merged view needs.
/// </summary>
public sealed record SubChatDescriptor(
    string Id,
    string Kind,
    string Title,
    string? Project,
    string Status);
