namespace QuaraLia.Core.Infrastructure;

/// <summary>
/// Shared auto-title grammar for QuaraLia chat tabs/chats.
///
/// PROJECT CHATS (<c>IsOneTime == false</c>, ProjectName non-empty):
///   First chat → <c>Chat - &lt;project&gt;</c>
///   Second     → <c>Chat 2 - &lt;project&gt;</c>
///   Third      → <c>Chat 3 - &lt;project&gt;</c> ... straight chronological count.
///
/// ONE-TIME CHATS: classified on the <c>IsOneTime</c> flag, never on an empty project.
///   Instance 1 = "One-time", instance 2 = "One-time 2", instance 3 = "One-time 3"
///   ... — the suffix number starts AT 2.
///
/// NO PROJECT: literal <see cref="NewChatTitle"/>.
/// </summary>
public static class ChatTabTitler
{
    public const string NewChatTitle = "New Chat";

    private const string OneTimeGroupKey = "/one-time/";

    public static IReadOnlyList<string> ComputeTitles(IReadOnlyList<TabInput> tabs)
    {
        // Titles are written back by input index, so the output order matches the tabs.
        var titles = new string[tabs.Count];
        // Ordinal, so "Alpha" and "alpha" form separate groups and are numbered independently.
        var groups = new Dictionary<string, List<int>>(StringComparer.Ordinal);
        var order = new List<string>();
        for (var i = 0; i < tabs.Count; i++)
        {
            // Classification is on IsOneTime alone.
            var key = tabs[i].IsOneTime ? OneTimeGroupKey : (tabs[i].ProjectName ?? "");
            if (!groups.TryGetValue(key, out var idxs))
            {
                idxs = [];
                groups[key] = idxs;
                order.Add(key);
            }
            idxs.Add(i);
        }
        foreach (var key in order)
        {
            var idxs = groups[key];
            // n follows input order within a group: tabs A, one-time, A get "Chat - A",
            // "One-time", "Chat 2 - A".
            for (var n = 0; n < idxs.Count; n++)
            {
                // Tabs with no project all get the same unnumbered title.
                string title;
                if (key == OneTimeGroupKey)
                    // "One-time", then the suffix from 2: "One-time 2", "One-time 3"...
                    title = n == 0 ? "One-time" : $"One-time {n + 1}";
                else if (string.IsNullOrEmpty(key))
                    title = NewChatTitle;
                else
                    title = idxs.Count == 1 ? $"Chat - {key}" : (n == 0 ? $"Chat - {key}" : $"Chat {n + 1} - {key}");
                titles[idxs[n]] = title;
            }
        }
        return titles;
    }

    public readonly record struct TabInput(bool IsOneTime, string ProjectName);
}
