namespace QuaraLia.Core.Mesh;

/// <summary>
/// Appends a sub-chat's terminal notice to its owning chat (<paramref name="chatId"/>): the text, its
/// time, a stable id that keeps a repeat from being appended twice, whether the notice starts a turn
/// of the owner, and the project it belongs to. False when the notice could not be delivered.
/// </summary>
public delegate bool MeshSubChatOwnerNotice(string? chatId, string? text, DateTime createdAt, string? id,
    bool triggersClaudeTurn, string? projectPath);
