using System.Text.Json;
using QuaraLia.Core.Services;

namespace QuaraLia.Core.Mesh;

/// <summary>
/// Serves notepad.get / notepad.save / notepad.list over the mesh from this machine's
/// <see cref="NotepadFileStore"/>. A note is named by <c>noteName</c> (falling back to
/// <c>projectPath</c>, then "default"), which must be a plain file name; a note saved for the first
/// time is marked unread.
/// </summary>
public sealed class MeshNotepadService : IDisposable
{
    /// <summary>Longest note text accepted, in UTF-16 characters.</summary>
    public const int MaxNoteLength = 200_000;

    private readonly NotepadFileStore _store;

    public MeshNotepadService(NotepadFileStore? store = null)
    {
        _store = store ?? new NotepadFileStore();
    }

    public void Register(MeshRouter router)
    {
        router.Register("notepad.get", HandleGet);
        router.Register("notepad.save", HandleSave);
        router.Register("notepad.list", HandleList);
    }

    private Task<object?> HandleGet(MeshCommandFrame command, MeshConnectionContext _)
    {
        var name = NoteName(command.Params);
        return Task.FromResult<object?>(new { noteName = name, content = _store.LoadNote(name) });
    }

    private Task<object?> HandleSave(MeshCommandFrame command, MeshConnectionContext _)
    {
        var name = NoteName(command.Params);
        var content = OptionalString(command.Params, "content") ?? "";
        if (content.Length > MaxNoteLength)
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, $"Content too large ({content.Length} chars, max {MaxNoteLength})");
        // Whether the note is new is decided before saving, since afterwards it always exists.
        var isNew = !_store.GetNoteNames().Contains(name, StringComparer.OrdinalIgnoreCase);
        _store.SaveNote(name, content);
        if (isNew) _store.MarkUnread(name);
        return Task.FromResult<object?>(new { noteName = name, saved = true });
    }

    private Task<object?> HandleList(MeshCommandFrame command, MeshConnectionContext _) =>
        Task.FromResult<object?>(new { names = _store.GetNoteNames() });

    private static string NoteName(JsonElement? @params)
    {
        var name = OptionalString(@params, "noteName") ?? OptionalString(@params, "projectPath") ?? "default";
        // A name with any directory part, or a reserved device name, is refused.
        if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name || MeshExplorerService.IsReservedDeviceName(name))
            throw new MeshErrorException(MeshErrorCodes.InvalidParams, "Invalid note name");
        return name;
    }

    private static string? OptionalString(JsonElement? @params, string name) =>
        @params is { ValueKind: JsonValueKind.Object } p
        && p.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() : null;

    public void Dispose() { }
}
