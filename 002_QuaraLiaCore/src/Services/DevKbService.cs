using System.Text;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services;

/// <summary>
/// The Developer KB: markdown articles in one folder, the file name (without .md) being the id.
/// An article may open with a header block between two "---" lines holding
/// <c>title:</c>, <c>tags:</c> (comma separated), <c>whenToRead:</c> and <c>required:</c> (true/false).
/// </summary>
public class DevKbService
{
    private static readonly string DefaultKbDir = Path.Combine(AppPaths.StateRoot, "QuaraLia", "devkb");

    private readonly string _kbDir;

    public DevKbService(string? kbDirOverride = null)
    {
        _kbDir = kbDirOverride ?? DefaultKbDir;
    }

    public List<DevKbArticle> GetAllArticles()
    {
        if (!Directory.Exists(_kbDir)) return [];
        var articles = new List<DevKbArticle>();
        foreach (var file in Directory.GetFiles(_kbDir, "*.md").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try { articles.Add(Parse(Path.GetFileNameWithoutExtension(file), File.ReadAllText(file))); }
            catch (Exception ex) { CoreDiagnostics.Log("DEVKB", "Skipped " + Path.GetFileName(file) + ": " + ex.Message); }
        }
        return articles;
    }

    public List<DevKbArticle> GetRequiredArticles() => GetAllArticles().Where(a => a.IsRequired).ToList();

    /// <summary>Null for an unknown id or one that is not a plain file name.</summary>
    public DevKbArticle? GetArticleById(string id)
    {
        if (string.IsNullOrWhiteSpace(id) || Path.GetFileName(id) != id) return null;
        var path = Path.Combine(_kbDir, id + ".md");
        return File.Exists(path) ? Parse(id, File.ReadAllText(path)) : null;
    }

    /// <summary>
    /// The required articles in full for a chat preamble, or null when there are none.
    /// </summary>
    public string? BuildRequiredArticlesSection()
    {
        var required = GetRequiredArticles();
        if (required.Count == 0) return null;
        var sb = new StringBuilder("<required-articles>\n");
        foreach (var a in required)
            sb.Append("## ").Append(a.Title).Append(" (").Append(a.Id).Append(")\n").Append(a.ContentMd.Trim()).Append("\n\n");
        return sb.Append("</required-articles>").ToString();
    }

    private static DevKbArticle Parse(string id, string text)
    {
        string title = id, whenToRead = "";
        bool required = false;
        var tags = new List<string>();
        var content = text;
        var lines = text.Replace("\r\n", "\n").Split('\n');
        if (lines.Length > 0 && lines[0].Trim() == "---")
        {
            int end = Array.FindIndex(lines, 1, l => l.Trim() == "---");
            if (end > 0)
            {
                foreach (var line in lines[1..end])
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0) continue;
                    var value = line[(colon + 1)..].Trim();
                    switch (line[..colon].Trim().ToLowerInvariant())
                    {
                        case "title": title = value; break;
                        case "tags": tags = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(); break;
                        case "whentoread": whenToRead = value; break;
                        case "required": required = bool.TryParse(value, out var r) && r; break;
                    }
                }
                content = string.Join("\n", lines[(end + 1)..]);
            }
        }
        return new DevKbArticle { Id = id, Title = title, Tags = tags, WhenToRead = whenToRead, IsRequired = required, ContentMd = content.TrimStart('\n') };
    }
}
