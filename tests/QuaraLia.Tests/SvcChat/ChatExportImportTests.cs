using QuaraLia.Core.Models;
using QuaraLia.Core.Services;

namespace QuaraLia.Tests.SvcChat;

public class ChatExportImportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("svcchat-export-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void ExportedChat_ImportsAsANewChatWithItsMedia()
    {
        var history = new ChatHistoryService(null, Path.Combine(_dir, "history"));
        var image = Path.Combine(_dir, "shot.png");
        File.WriteAllBytes(image, new byte[] { 1, 2, 3 });
        history.Save(new ChatHistoryEntry
        {
            Id = "source", Title = "Design talk",
            Messages =
            {
                new ChatMessage { Role = MessageRole.User, Text = "see this",
                    MediaRefs = new() { new MediaAttachmentRef { MediaId = "m1", FileName = "shot.png", LocalPath = image } } },
                new ChatMessage { Role = MessageRole.Assistant, Text = "nice" },
            },
        });

        var envelope = new ChatExportService(history).ExportEnvelope("source");
        var result = new ChatImportService(history, Path.Combine(_dir, "media")).ImportEnvelope(envelope);

        Assert.Equal(3, Assert.Single(envelope.Attachments).ByteSize);
        Assert.NotEqual("source", result.NewId);
        var imported = history.Load(result.NewId)!;
        Assert.Equal(("Design talk", 2), (imported.Title, imported.Messages.Count));
        var copied = imported.Messages[0].MediaRefs![0].LocalPath;
        Assert.StartsWith(Path.Combine(_dir, "media"), copied);
        Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(copied));
    }

    [Fact]
    public void ExportOfAnAbsentChat_Throws()
    {
        var history = new ChatHistoryService(null, _dir);

        Assert.Throws<InvalidOperationException>(() => new ChatExportService(history).ExportEnvelope("missing"));
    }
}
