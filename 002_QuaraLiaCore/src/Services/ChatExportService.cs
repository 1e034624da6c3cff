using System.Text.Json;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

/// <summary>
/// Exports a stored chat as a self-contained <see cref="ChatExportEnvelope"/>: its metadata,
/// messages, expertise digest and the media its messages reference (inlined as base64), so
/// <see cref="ChatImportService"/> can rebuild it as a new chat on any machine.
/// </summary>
public sealed class ChatExportService
{
    private readonly ChatHistoryService _history;
    private readonly ExpertiseDigestService? _digests;

    public ChatExportService(ChatHistoryService history, ExpertiseDigestService? digests = null)
    {
        _history = history ?? throw new ArgumentNullException(nameof(history));
        _digests = digests;
    }

    /// <summary>The envelope of <paramref name="chatId"/>; throws when the chat is absent or only partly readable.</summary>
    public ChatExportEnvelope ExportEnvelope(string chatId)
    {
        var (entry, status) = _history.LoadWithStatus(chatId);
        if (entry is null || status != ChatLoadStatus.Ok)
            throw new InvalidOperationException($"Chat '{chatId}' cannot be exported ({status}).");

        var envelope = new ChatExportEnvelope
        {
            Title = entry.Title ?? "",
            ProjectPath = entry.ProjectPath,
            CreatedAt = entry.CreatedAt,
            UpdatedAt = entry.UpdatedAt,
            LastSummarizedIndex = entry.LastSummarizedIndex,
            RunningContextSummary = entry.RunningContextSummary,
            ShortDescription = entry.ShortDescription,
            LastAssignedSeq = entry.LastAssignedSeq,
            TeamRole = entry.TeamRole,
            IsGeneral = entry.IsGeneral,
            UnreadSystemCount = entry.UnreadSystemCount,
            Messages = entry.Messages,
        };
        try { envelope.Digest = _digests?.Load(chatId); }
        catch (Exception ex)
        {
            CoreDiagnostics.Log("CHAT_EXPORT", $"digest of '{chatId}' left out: {ex.GetType().Name}: {ex.Message}");
        }

        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var r in entry.Messages.SelectMany(m => m.MediaRefs ?? new List<MediaAttachmentRef>()))
        {
            if (r is null || string.IsNullOrEmpty(r.MediaId) || !seen.Add(r.MediaId)) continue;
            envelope.Attachments.Add(ExportAttachment(r));
        }
        return envelope;
    }

    /// <summary>Writes the envelope of <paramref name="chatId"/> to <paramref name="path"/> as JSON.</summary>
    public void ExportToFile(string chatId, string path)
    {
        var json = JsonSerializer.Serialize(ExportEnvelope(chatId), JsonDefaults.Options);
        File.WriteAllText(path, json);
    }

    private static ExportedAttachment ExportAttachment(MediaAttachmentRef r)
    {
        var a = new ExportedAttachment
        {
            MediaRefId = r.MediaId,
            FileName = string.IsNullOrEmpty(r.FileName) ? Path.GetFileName(r.LocalPath) : r.FileName,
        };
        if (string.IsNullOrEmpty(r.LocalPath) || !File.Exists(r.LocalPath))
        {
            a.Reason = "missing";
            return a;
        }
        try
        {
            var bytes = File.ReadAllBytes(r.LocalPath);
            a.ByteSize = bytes.LongLength;
            a.ContentBase64 = Convert.ToBase64String(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            a.Reason = "unreadable: " + ex.Message;
        }
        return a;
    }
}
