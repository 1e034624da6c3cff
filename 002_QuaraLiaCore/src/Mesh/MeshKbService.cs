using System.Text.Json;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Serves kb.list / kb.get over the mesh from this machine's Developer KB
/// (<see cref="DevKbService"/>), for the project of the chat session named by <c>sessionId</c>: with
/// no active project the list is empty, and an article cannot be fetched.
/// </summary>
public sealed class MeshKbService : IDisposable
{
    private readonly Func<string, string?> _workingDirResolver;
    private readonly DevKbService _kb;

    public MeshKbService(Func<string, string?> workingDirResolver, DevKbService? kb = null)
    {
        _workingDirResolver = workingDirResolver;
        _kb = kb ?? new DevKbService();
    }

    public void Register(MeshRouter router)
    {
        router.Register("kb.list", HandleList);
        router.Register("kb.get", HandleGet);
    }

    private Task<object?> HandleList(MeshCommandFrame command, MeshConnectionContext _)
    {
        if (string.IsNullOrEmpty(WorkingDirectory(command.Params)))
            return Task.FromResult<object?>(new { entries = Array.Empty<object>() });
        var entries = _kb.GetAllArticles().Select(a => new
        {
            id = a.Id,
            title = a.Title,
            tags = a.Tags,
            whenToRead = a.WhenToRead,
            required = a.IsRequired,
        }).ToArray();
        return Task.FromResult<object?>(new { entries });
    }

    private Task<object?> HandleGet(MeshCommandFrame command, MeshConnectionContext _)
    {
        if (string.IsNullOrEmpty(WorkingDirectory(command.Params)))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "No project active");
        var articleId = OptionalString(command.Params, "articleId");
        if (string.IsNullOrEmpty(articleId))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Missing articleId");
        if (Path.GetFileName(articleId) != articleId || MeshExplorerService.IsReservedDeviceName(articleId))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Invalid articleId");
        var article = _kb.GetArticleById(articleId)
            ?? throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Article not found");
        return Task.FromResult<object?>(new { articleId, content = article.ContentMd });
    }

    private string? WorkingDirectory(JsonElement? @params)
    {
        var sessionId = OptionalString(@params, "sessionId");
        return string.IsNullOrEmpty(sessionId) ? null : _workingDirResolver(sessionId);
    }

    private static string? OptionalString(JsonElement? @params, string name) =>
        @params is { ValueKind: JsonValueKind.Object } p
        && p.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;

    public void Dispose() { }
}
