namespace QuaraLia.Core.Mesh;

/// <summary>
/// One transcript entry: its role, text and timestamp.
/// </summary>
public sealed record MeshTranscriptMessage(string Role, string Text, string Ts);
