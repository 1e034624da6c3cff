using System.Text.Json;

namespace QuaraLia.Core.Mesh;

// Summary of a session as listed to mesh clients.
public sealed record MeshSessionSummary(
    string SessionId,
    string Title,
    string WorkingDirectory,
    bool IsProcessing,
    int MessageCount,
    string LastUserAt);
