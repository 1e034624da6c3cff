using System.Text.Json;
using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcTeam;

public sealed class SecretaryDashboardAggregatorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("dashboard-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void A_closed_chat_kept_in_the_history_stays_openable_and_a_deleted_one_does_not()
    {
        var project = Directory.CreateDirectory(Path.Combine(_dir, "proj")).FullName;
        var registryPath = Path.Combine(_dir, "projects.json");
        File.WriteAllText(registryPath, JsonSerializer.Serialize(new { projects = new[] { new { path = project, name = "proj" } } }));
        var history = new ChatHistoryService(historyDir: Directory.CreateDirectory(Path.Combine(_dir, "chats")).FullName);
        var closed = Guid.NewGuid().ToString();
        history.Save(new ChatHistoryEntry { Id = closed, ProjectPath = project });
        var todos = new TodoStorageService(Path.Combine(_dir, "todos"));
        todos.Save("tab-1", [new TodoItem { Text = "closed", ProjectPath = project, ChatId = closed },
            new TodoItem { Text = "deleted", ProjectPath = project, ChatId = Guid.NewGuid().ToString() }]);
        using var backlog = new BacklogService(Path.Combine(_dir, "team"));

        // As the desktop's dashboard asks: an open session or a stored chat (none is open here).
        var row = Assert.Single(SecretaryDashboardAggregator.Build(backlog, new ProjectTodoReader(todos),
            new ProjectRegistryService(registryPath), id => history.Exists(id)).Projects);

        Assert.Equal(OriginChatState.Resolvable, row.OpenTodos.Single(t => t.Text == "closed").OriginChat);
        Assert.Equal(OriginChatState.ChatGone, row.OpenTodos.Single(t => t.Text == "deleted").OriginChat);
    }
}
