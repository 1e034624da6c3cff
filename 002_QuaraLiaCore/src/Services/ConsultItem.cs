namespace QuaraLia.Core.Services;

/// <summary>One actionable secretary item (a backlog proposal or an open todo) to consult the team about.</summary>
public sealed record ConsultItem(
    ConsultItemKind Kind,
    string Id,
    string ProjectPath,
    string? CreatedByChatId,
    string Body);
