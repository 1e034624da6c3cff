using System.IO;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public static class SecretaryDashboardAggregator
{
    public static DashboardSnapshot Build(
        BacklogService backlog,
        ProjectTodoReader todos,
        ProjectRegistryService registry,
        Func<string, bool> chatExists)
    {
        // Captured once so every row's activity and the snapshot itself use the same instant.
        DateTime now = DateTime.UtcNow;

        var projectPaths = new List<string>();
        var seenKeys = new HashSet<string>();

        // ChatId dedup: many features reuse the same session ids.
        var chatSeen = new Dictionary<string, bool>(StringComparer.Ordinal);
        // Only successful lookups are cached; a throwing call reports the chat as missing but is
        // not stored, so the next request for that id tries again.
        Func<string, bool> chatExistsSafe = id =>
        {
            if (chatSeen.TryGetValue(id, out bool seen)) return seen;
            bool result;
            try { result = chatExists(id); }
            catch { return false; }
            chatSeen[id] = result;
            return result;
        };

        // The first spelling seen for a canonical key is kept, so when a backlog path and a
        // registry path map to the same key, the backlog spelling wins because it is added first.
        void AddPath(string? p)
        {
            if (string.IsNullOrEmpty(p)) return;
            if (!seenKeys.Add(PathHelper.CanonicalPathKeySafe(p))) return;
            projectPaths.Add(p);
        }

        var registryProjects = new List<ProjectInfo>();
        // A registry failure leaves an empty list, which then adds no paths and no display names.
        try { registryProjects = registry.Projects.ToList(); } catch { }

        try
        {
            foreach (var p in backlog.GetProjectsWithTeamWork())
                AddPath(p);
        }
        catch { }

        foreach (var p in registryProjects)
            AddPath(p?.Path);

        var display = new Dictionary<string, string>();
        foreach (var p in registryProjects)
        {
            if (p == null || string.IsNullOrEmpty(p.Path) || string.IsNullOrWhiteSpace(p.Name)) continue;
            string key = PathHelper.CanonicalPathKeySafe(p.Path);

            // Only the first registry entry with a usable name is kept for each key; later
            // duplicates are ignored.
            if (!display.ContainsKey(key))
            {
                display[key] = p.Name;
            }
        }

        ILookup<string, BacklogFeature> awaitingByProject;
        try
        {
            // Features with a null ProjectPath are grouped under the key of the empty string.
            awaitingByProject = backlog.GetFeaturesNeedingUserInput()
                .ToLookup(f => PathHelper.CanonicalPathKeySafe(f.ProjectPath ?? ""));
        }
        catch
        {
            // An empty lookup still answers any key with an empty sequence, so the per-project
            // indexing below needs no special case.
            awaitingByProject = Array.Empty<BacklogFeature>().ToLookup(_ => "");
        }

        Dictionary<string, List<BacklogFeature>>? featuresByProject = null;
        try
        {
            featuresByProject = backlog.GetFeatures(null)
                .GroupBy(f => PathHelper.CanonicalPathKeySafe(f.ProjectPath ?? ""))
                .ToDictionary(g => g.Key, g => g.ToList());
        }
        catch
        {
            // Best effort: Build() must always return a snapshot for the UI.
        }

        IReadOnlyDictionary<string, List<TodoItem>>? allTodoTabs = null;
        try { allTodoTabs = todos.SnapshotAllTabs(); }
        catch { }

        var rows = new List<DashboardProjectRow>(projectPaths.Count);
        foreach (var path in projectPaths)
        {
            var key = PathHelper.CanonicalPathKeySafe(path);

            DashboardWhatIsHappening whatIsHappening;
            try
            {
                // If the bulk read failed, this falls back to reading this one project's features;
                // if it succeeded, a project with no features gets an empty list.
                var allForProject = featuresByProject is not null
                    ? (featuresByProject.TryGetValue(key, out var slice) ? slice : new List<BacklogFeature>())
                    : backlog.GetFeatures(path);
                whatIsHappening = SecretaryDashboardActivity.BuildWhatIsHappening(
                    allForProject, now, id => ResolveOriginChat(id, chatExistsSafe));
            }
            catch
            {
                // One failure marks the whole activity block as unknown rather than partly filled.
                whatIsHappening = DashboardWhatIsHappening.AllUnknown;
            }

            List<DashboardTaskRow> awaitingTasks;
            try
            {
                awaitingTasks = awaitingByProject[key]
                    .Select(f => new DashboardTaskRow(
                        f.Id,
                        TeamTaskLimits.OneLineTitle(f),
                        f.ProjectPath,
                        f.CreatedByChatId,
                        AwaitingReason: f.AwaitingReason,
                        PlannerQuestion: f.PlannerQuestion,
                        OriginChat: ResolveOriginChat(f.CreatedByChatId, chatExistsSafe)))
                    .ToList();
            }
            catch
            {
                awaitingTasks = new List<DashboardTaskRow>();
            }

            IReadOnlyList<DashboardTodoRow> openTodos;
            CountFigure openTodoCount;
            try
            {
                // allTodoTabs may be null here if the bulk snapshot failed.
                var items = todos.ListForProject(path, allTodoTabs);
                openTodos = items
                    .Select(t => new DashboardTodoRow(
                        t.Id,
                        t.Text,
                        t.CreatedBy,
                        t.ChatId,
                        AsUtc(t.CreatedAt),
                        t.TabId,
                        OriginChat: ResolveOriginChat(t.ChatId, chatExistsSafe)))
                    .ToList();
                openTodoCount = CountFigure.Known(items.Count);
            }
            catch
            {
                openTodos = Array.Empty<DashboardTodoRow>();
                // Unknown keeps a failed read distinct from a real count of zero.
                openTodoCount = CountFigure.Unknown;
            }

            rows.Add(new DashboardProjectRow(
                ProjectPath: path,
                DisplayName: ResolveDisplayName(path, key, display),
                WhatIsHappening: whatIsHappening,
                AwaitingTasks: awaitingTasks,
                OpenTodoCount: openTodoCount,
                OpenTodos: openTodos));
        }

        return new DashboardSnapshot(rows, now);
    }

    internal static DateTime AsUtc(DateTime t)
        => t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t;

    private static OriginChatState ResolveOriginChat(string chatId, Func<string, bool> chatExists)
    {
        // A null or empty id returns early, so the existence check is never called with it.
        if (string.IsNullOrEmpty(chatId)) return OriginChatState.NeverRecorded;
        return chatExists(chatId) ? OriginChatState.Resolvable : OriginChatState.ChatGone;
    }

    /// <summary>
    /// A registry name is preferred; otherwise the last path segment is used.
    /// </summary>
    private static string ResolveDisplayName(
        string projectPath,
        string projectKey,
        Dictionary<string, string> namesByKey)
        => namesByKey.TryGetValue(projectKey, out var name)
            ? name
            : TryBaseName(projectPath);

    private static string TryBaseName(string path)
    {
        try
        {
            // Trimming the trailing separator first makes "/repos/app/" give "app" instead of an
            // empty name; if the name is still empty, or the call throws, the full path is
            // returned.
            var baseName = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
            return string.IsNullOrEmpty(baseName) ? path : baseName;
        }
        catch
        {
            return path;
        }
    }
}
