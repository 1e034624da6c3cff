using System.Collections.Generic;
using QuaraLia.Core.Models;

namespace QuaraLia.Models
{
    /// <summary>
    /// A message waiting in the send queue, together with its attachments
    /// and the routing and author metadata that travel with it.
    /// </summary>
    public class QueuedMessage
    {
        /// <summary>
        /// Format "N" gives 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; init; } = System.Guid.NewGuid().ToString("N");
        public string Text { get; set; }
        public List<FileAttachment>? Attachments { get; set; }
        /// <summary>
        /// Stamped in UTC when the object is built, not when it is sent.
        /// </summary>
        public System.DateTime CreatedAt { get; init; } = System.DateTime.UtcNow;

        /// <summary>System-trigger marker: false (default) for a user send,
        /// true for a self-generated trigger message.</summary>
        public bool IsSystemTrigger { get; init; } = false;

        /// <summary>Correlation of the originating remote message, if any.
        /// Null for local sends.</summary>
        public InboxCorrelation? Correlation { get; init; }

        /// <summary>Bridge channel id captured when a remote send is queued.
        /// Null for local sends.</summary>
        public string? TargetChatId { get; init; }

        /// <summary>Whether this message starts a new assistant turn.</summary>
        public bool TriggersClaudeTurn { get; init; }

        /// <summary>Absolute directory of the project that produced this
        /// message. Null when not known.</summary>
        public string? ProjectPath { get; init; }

        /// <summary>Media attachments forwarded from a bridge into the queue.
        /// Null when there are none.</summary>
        public IReadOnlyList<MediaAttachmentRef>? MediaRefs { get; init; }

        /// <summary>Author classification of the message. Null when not
        /// known.</summary>
        public MessageAuthorKind? AuthorKind { get; init; }

        /// <summary>Display name paired with AuthorKind.
        /// Null for sources that don't carry one.</summary>
        public string? AuthorName { get; init; }

        /// <summary>True when the message came in through a relay.</summary>
        public bool IsFromRelay { get; init; }

        /// <summary>Aggregate size of the file-based attachments, measured
        /// when the message is created. Files that cannot be read are not
        /// counted.</summary>
        public long AttachmentBytes { get; }

        /// <summary>
        /// AttachmentBytes has no setter, so it is measured only here; replacing Attachments later
        /// does not update it.
        /// </summary>
        public QueuedMessage(string text, List<FileAttachment>? attachments = null)
        {
            Text = text;
            Attachments = attachments;

            // Null or empty attachments leave AttachmentBytes at 0.
            if (attachments != null && attachments.Count > 0)
            {
                foreach (var f in attachments)
                {
                    // Each file has its own try, so one missing or unreadable file is skipped and
                    // logged, while the rest are still counted and construction does not fail.
                    try { AttachmentBytes += new System.IO.FileInfo(f.FilePath).Length; }
                    catch (System.Exception ex)
                    {
                        QuaraLia.Services.DiagnosticLogger.Log(
                            "QUEUED_MSG",
                            $"FileInfo failed for '{f.FilePath}': {ex.Message} — attachment size not counted toward queue quota");
                    }
                }
            }
        }
    }
}
