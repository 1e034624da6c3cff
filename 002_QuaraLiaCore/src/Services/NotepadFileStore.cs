using System.Text.Json;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// The shared notepad: one text file a note (the file name is the note's name and id) in one
/// folder, plus a list of the names not read yet. Names compare without regard to case.
/// </summary>
public class NotepadFileStore
{
    private static readonly string DefaultNotesDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "notepad");
    private const string NoteExtension = ".txt";
    private const string UnreadFileName = ".unread.json";
    private const int MaxTitleLength = 60;
    private const int PreviewLength = 120;

    private readonly string _notesDir;
    private readonly object _lock = new();

    public NotepadFileStore(string? notesDirOverride = null)
    {
        _notesDir = notesDirOverride ?? DefaultNotesDir;
        Directory.CreateDirectory(_notesDir);
    }

    public List<string> GetNoteNames()
    {
        lock (_lock)
        {
            return Directory.GetFiles(_notesDir, "*" + NoteExtension)
                .Select(f => Path.GetFileNameWithoutExtension(f))
                .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>The note's text, or an empty string when there is no such note.</summary>
    public string LoadNote(string name)
    {
        var path = NotePath(name);
        lock (_lock)
        {
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }
    }

    public void SaveNote(string name, string content)
    {
        var path = NotePath(name);
        lock (_lock)
        {
            FileHelper.AtomicWrite(path, content);
        }
    }

    /// <summary>Null when there is no such note.</summary>
    public DateTime? GetLastWriteTimeUtc(string name)
    {
        var path = NotePath(name);
        return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : null;
    }

    public void DeleteNote(string name)
    {
        var path = NotePath(name);
        lock (_lock)
        {
            File.Delete(path);
            SetUnread(name, false);
        }
    }

    /// <summary>
    /// Creates a new unread note under a free name made from <paramref name="title"/> (or, when it
    /// is blank, from the body) and returns that name.
    /// </summary>
    public string CreateIdea(string? title, string body)
    {
        lock (_lock)
        {
            var name = FreeName(SafeName(string.IsNullOrWhiteSpace(title) ? DeriveIdeaTitle(body) : title), null);
            FileHelper.AtomicWrite(NotePath(name), body);
            SetUnread(name, true);
            return name;
        }
    }

    /// <summary>
    /// Renames the note to a free name made from <paramref name="newTitle"/>, keeping its unread
    /// state, and returns the new name.
    /// </summary>
    public string RenameNote(string name, string newTitle)
    {
        lock (_lock)
        {
            var oldPath = NotePath(name);
            if (!File.Exists(oldPath))
                throw new FileNotFoundException("Note '" + name + "' not found");
            var newName = FreeName(SafeName(newTitle), name);
            if (newName == name) return name;
            File.Move(oldPath, NotePath(newName), overwrite: string.Equals(newName, name, StringComparison.OrdinalIgnoreCase));
            if (IsUnread(name))
            {
                SetUnread(name, false);
                SetUnread(newName, true);
            }
            return newName;
        }
    }

    public List<string> GetUnreadNames()
    {
        lock (_lock)
        {
            return LoadUnread().ToList();
        }
    }

    public bool IsUnread(string name)
    {
        lock (_lock)
        {
            return LoadUnread().Contains(name);
        }
    }

    public void MarkRead(string name)
    {
        lock (_lock) { SetUnread(name, false); }
    }

    public void MarkUnread(string name)
    {
        lock (_lock) { SetUnread(name, true); }
    }

    /// <summary>The first line of the body with text, cut to a title length; "Idea" for an empty body.</summary>
    public static string DeriveIdeaTitle(string? body)
    {
        var line = (body ?? string.Empty).Split('\n')
            .Select(l => l.Trim().TrimStart('#', '>', '-', '*', ' ').Trim())
            .FirstOrDefault(l => l.Length > 0);
        if (string.IsNullOrEmpty(line)) return "Idea";
        return line.Length > MaxTitleLength ? line[..MaxTitleLength].TrimEnd() : line;
    }

    /// <summary>The body's text on one line, cut to a preview length with an ellipsis.</summary>
    public static string BuildPreview(string? body)
    {
        var flat = string.Join(" ", (body ?? string.Empty)
            .Split(['\r', '\n', '\t', ' '], StringSplitOptions.RemoveEmptyEntries));
        return flat.Length > PreviewLength ? flat[..PreviewLength] + "…" : flat;
    }

    private string NotePath(string name)
    {
        var safe = Path.GetFileName(name);
        if (string.IsNullOrWhiteSpace(safe) || safe != name)
            throw new ArgumentException("Invalid note name '" + name + "'");
        return Path.Combine(_notesDir, safe + NoteExtension);
    }

    private static string SafeName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars().Concat(['/', '\\', ':', '*', '?', '"', '<', '>', '|']).ToHashSet();
        var chars = title.Trim().Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray();
        var name = new string(chars).Trim().TrimEnd('.');
        if (name.Length > MaxTitleLength) name = name[..MaxTitleLength].TrimEnd();
        return name.Length == 0 || name.StartsWith('.') ? "Idea" + name : name;
    }

    /// <summary>The name itself when no other note holds it, else the name with " (2)", " (3)" ...</summary>
    private string FreeName(string name, string? self)
    {
        var candidate = name;
        for (int n = 2; File.Exists(NotePath(candidate))
            && !string.Equals(candidate, self, StringComparison.OrdinalIgnoreCase); n++)
            candidate = $"{name} ({n})";
        return candidate;
    }

    private HashSet<string> LoadUnread()
    {
        var path = Path.Combine(_notesDir, UnreadFileName);
        try
        {
            if (File.Exists(path))
                return new HashSet<string>(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path)) ?? [], StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("NOTEPAD", "Unread list unreadable: " + ex.Message);
        }
        return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    private void SetUnread(string name, bool unread)
    {
        var set = LoadUnread();
        if (unread ? !set.Add(name) : set.RemoveWhere(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase)) == 0)
            return;
        FileHelper.AtomicWrite(Path.Combine(_notesDir, UnreadFileName), JsonSerializer.Serialize(set.ToList()));
    }
}
