using System.Linq;

namespace QuaraLia.Core.Services;

/// <summary>
/// Importă un export de chat (ChatExportEnvelope) într-un ChatHistoryEntry NOU.
/// Media-ul atașat (base64) e rescris în folderul local de media importat; fără fișier,
/// referința rămâne fără LocalPath.
/// </summary>
public sealed class ChatImportService
{
    private readonly ChatHistoryService _history;
    private readonly string _mediaDir;
    private readonly ExpertiseDigestService _digests;

    public ChatImportService(ChatHistoryService history, string? mediaDir = null,
                             ExpertiseDigestService? digests = null)
    {
        _history = history;
        _mediaDir = mediaDir ?? System.IO.Path.Combine(
            QuaraLia.Core.Infrastructure.AppPaths.LocalStateRoot, "QuaraLia", "imported-media");
        _digests = digests;
    }

    /// <summary>Importă un envelope deja deserializat; returnează id-ul + nr. de mesaje.</summary>
    public QuaraLia.Core.Models.ChatImportResult ImportEnvelope(
        QuaraLia.Core.Models.ChatExportEnvelope env)
    {
        System.ArgumentNullException.ThrowIfNull(env);
        // Doar versiunile 1 și 2 sunt acceptate; altele => refuz explicit, nu import parțial.
        if (env.Version != 1 && env.Version != 2)
        {
            throw new System.NotSupportedException(
                $"Cannot import chat export envelope version {env.Version}; this build supports versions 1 and 2.");
        }
        // Chat nou: id generat aici (ignorăm id-ul din export — ar putea coliza).
        string newId = System.Guid.NewGuid().ToString();
        // A fresh GUID is drawn until none collides with an existing entry, so an import never
        // overwrites a stored chat.
        while (_history.Exists(newId))
        {
            newId = System.Guid.NewGuid().ToString();
        }

        // Sanitizare înainte de orice scriere.
        var messages = (env.Messages ?? new System.Collections.Generic.List<QuaraLia.Core.Models.ChatMessage>())
            .Where(m => m is not null)
            .ToList();

        // Attachments without a MediaRefId are dropped and duplicates keep the first entry, so
        // ToDictionary never sees a repeated key.
        var attachments = (env.Attachments ?? new System.Collections.Generic.List<QuaraLia.Core.Models.ExportedAttachment>())
            .Where(a => a is not null && !string.IsNullOrEmpty(a.MediaRefId))
            .GroupBy(a => a.MediaRefId!)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var m in messages)
        {
            var refs = m.MediaRefs;
            // Messages without references are left as they are; their MediaRefs stay null or
            // empty.
            if (refs is null || refs.Count == 0)
            {
                continue;
            }
            // References items may arrive null (deserialized from JSON array containing null).
            // Filter nulls before accessing properties to avoid NRE.
            if (refs.Any(r => r is null))
            {
                refs = refs.Where(r => r is not null).ToList();
                // The filtered list is written back so the saved entry carries no null references
                // either.
                m.MediaRefs = refs;
            }
            foreach (var r in refs)
            {
                ReconstructAttachment(r, attachments);
            }
        }

        // ProjectPath e reverificat, nu acceptat doar pe baza JSON-ului.
        string? safeProject = SanitizeProjectPath(env.ProjectPath);

        // Timestamps, counters and summary state are copied unchanged from the envelope; only Id
        // and ProjectPath are replaced.
        var entry = new QuaraLia.Core.Models.ChatHistoryEntry
        {
            Id = newId,
            Title = env.Title,
            ProjectPath = safeProject,
            CreatedAt = env.CreatedAt,
            UpdatedAt = env.UpdatedAt,
            RunningContextSummary = env.RunningContextSummary,
            LastSummarizedIndex = env.LastSummarizedIndex,
            ShortDescription = env.ShortDescription,
            LastAssignedSeq = env.LastAssignedSeq,
            // Stare de chat purtată prin export/import.
            TeamRole = env.TeamRole,
            IsGeneral = env.IsGeneral,
            UnreadSystemCount = env.UnreadSystemCount,
            Messages = messages,
        };

        _history.Save(entry);

        // Digest-ul din envelope e salvat DUPĂ history; un eșec nu anulează importul.
        if (env.Digest is not null && _digests is not null)
        {
            try
            {
                _digests.Save(newId, env.Digest);
            }
            catch (System.Exception digestEx)
            {
                CoreDiagnostics.Log("CHAT_IMPORT",
                    $"WARNING: embedded expertise digest dropped for imported chat '{newId}': {digestEx.GetType().Name}: {digestEx.Message}");
            }
        }

        // The count is of the non-null messages, not of the envelope's original list.
        return new QuaraLia.Core.Models.ChatImportResult(newId, messages.Count, safeProject);
    }

    /// <summary>
    /// Anulează un import: așteaptă (pas de 25 ms, cel mult 10 s) ca chat-ul salvat să
    /// apară, apoi îl șterge împreună cu digest-ul său.
    /// </summary>
    internal void RollbackImport(string newId)
    {
        // After the deadline Delete runs anyway, whether or not the entry ever appeared.
        var dl = System.DateTime.UtcNow.AddSeconds(10);
        while (!_history.Exists(newId) && System.DateTime.UtcNow < dl)
        {
            System.Threading.Thread.Sleep(25);
        }
        _history.Delete(newId);
        // A failed digest delete is only logged; the history entry is already gone at this point.
        try { _digests?.Delete(newId); } catch (System.Exception dex)
        {
            CoreDiagnostics.Log("CHAT_IMPORT", $"Rollback of '{newId}' left its digest: {dex.GetType().Name}: {dex.Message}");
        }
    }

    /// <summary>
    /// ProjectPath e reverificat la import: căile de rețea sunt respinse, calea trebuie să fie
    /// absolută și să existe pe disk. Altfel chat-ul se importă fără referință de proiect.
    /// </summary>
    internal static string? SanitizeProjectPath(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        var trimmed = raw.Trim();
        // Toate căile de rețea (UNC) sunt respinse.
        if (trimmed.StartsWith(@"\\", System.StringComparison.Ordinal)
            || trimmed.StartsWith("//", System.StringComparison.Ordinal))
        {
            return null;
        }
        string full;
        try
        {
            // Doar căi absolute.
            if (!System.IO.Path.IsPathFullyQualified(trimmed))
            {
                return null;
            }
            full = System.IO.Path.GetFullPath(trimmed);
        }
        catch
        {
            return null; // caractere invalide etc.
        }
        // Mixed separators such as \/server/share pass the checks above but normalize to
        // \\server\share, so the network test is repeated on the full path.
        if (full.StartsWith(@"\\", System.StringComparison.Ordinal))
        {
            return null;
        }
        try
        {
            // Only an existing directory is kept; a file or a missing path yields null.
            return System.IO.Directory.Exists(full) ? full : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Scrie octeții decodați în folderul de media importat sub numele mediaId + extensia
    /// fișierului original și setează LocalPath. La orice eșec LocalPath rămâne neschimbat.
    /// </summary>
    private void ReconstructAttachment(
        QuaraLia.Core.Models.MediaAttachmentRef r,
        System.Collections.Generic.IReadOnlyDictionary<string, QuaraLia.Core.Models.ExportedAttachment> attachments)
    {
        if (string.IsNullOrEmpty(r.MediaId))
        {
            return;
        }

        if (!attachments.TryGetValue(r.MediaId, out var a))
        {
            return;
        }

        // A matching attachment without content leaves the reference without LocalPath.
        if (a.ContentBase64 is null)
        {
            return;
        }

        try
        {
            byte[] bytes = System.Convert.FromBase64String(a.ContentBase64);

            // MediaId trebuie să fie un simplu nume de fișier (fără separatori de cale).
            string mediaIdFileName = r.MediaId;
            // GetFileName drops any directory part, so an id such as ..\x differs from its result
            // and the attachment is skipped.
            if (mediaIdFileName != System.IO.Path.GetFileName(mediaIdFileName))
            {
                return;
            }
            // Extensia originală e păstrată doar dacă nu conține separatori de cale.
            string suffParam = System.IO.Path.GetExtension(a.FileName);
            if (suffParam != System.IO.Path.GetFileName(suffParam))
            {
                suffParam = string.Empty;
            }
            string allowedRoot = System.IO.Path.GetFullPath(_mediaDir);
            string fileFull = System.IO.Path.GetFullPath(System.IO.Path.Combine(allowedRoot, mediaIdFileName + suffParam));
            // The trailing separator keeps a sibling folder such as imported-media2 from matching
            // the root prefix.
            string rootPrefix = allowedRoot.EndsWith(System.IO.Path.DirectorySeparatorChar)
                ? allowedRoot : allowedRoot + System.IO.Path.DirectorySeparatorChar;
            // Also rejects ids like . or .. with no extension, which resolve to the media root
            // itself or its parent.
            if (!fileFull.StartsWith(rootPrefix, System.StringComparison.Ordinal))
            {
                return;
            }

            // Scriere atomică => nu lasă fișier parțial la LocalPath.
            QuaraLia.Core.Infrastructure.FileHelper.AtomicWriteBytes(fileFull, bytes);
            r.LocalPath = fileFull;
        }
        catch
        {
            // Best effort: un atașament invalid nu anulează importul — referința rămâne fără LocalPath.
        }
    }
}
