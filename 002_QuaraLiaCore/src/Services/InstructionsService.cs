using System.Text;

namespace QuaraLia.Core.Services;

/// <summary>
/// The instruction files the Claude CLI reads (the global <c>~/.claude/CLAUDE.md</c> and the
/// project's <c>CLAUDE.md</c>) and the standing sections QuaraLia adds to a main chat's system
/// prompt. The Ensure* methods are idempotent: a section already present (by its tag) is not
/// added again.
/// </summary>
public class InstructionsService
{
    private const string SystemInstructionTag = "<quaralia-system-instruction>";
    private const string MailboxAndStorageTag = "<quaralia-mailbox-and-storage>";

    private const string SystemInstructionSection =
        SystemInstructionTag + "\n" +
        "You are working inside QuaraLia, which hosts this chat on the user's machine and may relay it to their other devices.\n" +
        "- Messages starting with \"[System]\" come from QuaraLia itself (notifications, reviews, schedules), not from the user.\n" +
        "- Keep answers about the current project; ask before destructive or irreversible actions.\n" +
        "</quaralia-system-instruction>";

    private const string MailboxAndStorageSection =
        MailboxAndStorageTag + "\n" +
        "QuaraLia gives this chat a mailbox and a cloud storage area, reached through the `iml-api` CLI:\n" +
        "- Mail: `iml-api mail.address`, `mail.list`, `mail.read`, `mail.send`, `mail.attach`, `mail.markSeen`.\n" +
        "- Storage: `iml-api storage.list`, `storage.get`, `storage.put`, `storage.search`, `storage.share`, `storage.unshare`, `storage.remove`, `storage.usage`.\n" +
        "Run `iml-api help <command>` for the arguments of one command.\n" +
        "</quaralia-mailbox-and-storage>";

    /// <summary>Adds QuaraLia's system instruction to <paramref name="systemPrompt"/> unless it is already there.</summary>
    public static string EnsureSystemInstructionInSystemPrompt(string? systemPrompt) =>
        EnsureSection(systemPrompt, SystemInstructionTag, SystemInstructionSection);

    /// <summary>Adds the mailbox and storage section to <paramref name="systemPrompt"/> unless it is already there.</summary>
    public static string EnsureMailboxAndStorageInSystemPrompt(string? systemPrompt) =>
        EnsureSection(systemPrompt, MailboxAndStorageTag, MailboxAndStorageSection);

    private static string EnsureSection(string? prompt, string tag, string section)
    {
        if (string.IsNullOrWhiteSpace(prompt)) return section;
        if (prompt.Contains(tag, StringComparison.Ordinal)) return prompt;
        return prompt.TrimEnd() + "\n\n" + section;
    }

    // ── CLAUDE.md files ──

    public string GetGlobalClaudeMdPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "CLAUDE.md");

    public string GetProjectClaudeMdPath(string workingDirectory) => Path.Combine(workingDirectory, "CLAUDE.md");

    /// <summary>The file's text, or null when it does not exist or cannot be read.</summary>
    public string? ReadFile(string path)
    {
        try { return File.Exists(path) ? File.ReadAllText(path) : null; }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    public void WriteFile(string path, string content)
    {
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, content, new UTF8Encoding(false));
    }

    /// <summary>
    /// The headings of the project file's markdown sections whose text (heading and body, trimmed)
    /// also stands in the global file.
    /// </summary>
    public List<string> FindDuplicateBlocks(string globalContent, string projectContent)
    {
        var global = new HashSet<string>(SplitBlocks(globalContent).Select(b => Normalize(b.Text)), StringComparer.Ordinal);
        return SplitBlocks(projectContent)
            .Where(b => b.Heading != null && global.Contains(Normalize(b.Text)))
            .Select(b => b.Heading!)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>The project text without the sections headed by <paramref name="headings"/>; null when nothing is left.</summary>
    public string? RemoveDuplicateBlocks(string projectContent, IReadOnlyCollection<string> headings)
    {
        var drop = new HashSet<string>(headings, StringComparer.Ordinal);
        var kept = SplitBlocks(projectContent).Where(b => b.Heading == null || !drop.Contains(b.Heading)).Select(b => b.Text);
        var result = string.Concat(kept).Trim();
        return result.Length == 0 ? null : result + "\n";
    }

    /// <summary>Splits markdown at its heading lines; text before the first heading is a block without heading.</summary>
    private static List<(string? Heading, string Text)> SplitBlocks(string content)
    {
        var blocks = new List<(string?, string)>();
        string? heading = null;
        var sb = new StringBuilder();
        foreach (var line in content.Replace("\r\n", "\n").Split('\n'))
        {
            if (line.StartsWith('#'))
            {
                if (heading != null || sb.ToString().Trim().Length > 0) blocks.Add((heading, sb.ToString()));
                heading = line.Trim();
                sb.Clear();
            }
            sb.Append(line).Append('\n');
        }
        if (heading != null || sb.ToString().Trim().Length > 0) blocks.Add((heading, sb.ToString()));
        return blocks;
    }

    private static string Normalize(string block) =>
        string.Join("\n", block.Replace("\r\n", "\n").Split('\n').Select(l => l.TrimEnd()).Where(l => l.Length > 0));
}
