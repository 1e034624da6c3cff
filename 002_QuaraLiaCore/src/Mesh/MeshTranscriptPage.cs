using System.Collections.Generic;

namespace QuaraLia.Core.Mesh;

/// <summary>A page of transcript messages, with the total message count, whether more follow,
/// and the index of the first message on the page.</summary>
public sealed record MeshTranscriptPage(
    IReadOnlyList<MeshTranscriptMessage> Messages,
    int Total,
    bool HasMore,
    int StartIndex);
