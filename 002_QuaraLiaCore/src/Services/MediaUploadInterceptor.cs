/*
 * Uploads chat attachments one at a time. Each file's bytes are read, the client is asked to start
 * an upload, the bytes are posted to S3 with the returned presigned form, and a reference carrying
 * the new media id is recorded. A failure at any step adds a readable notice for that file and
 * moves on, so the outcome can hold both refs and notices; only cancellation stops the loop.
 */
using QuaraLia.Core.Models;

namespace QuaraLia.Core.Services;

public static class MediaUploadInterceptor
{
    public sealed record UploadOutcome(List<MediaAttachmentRef> Refs, List<string> FailureNotices);

    public static async Task<UploadOutcome> UploadAttachmentsAsync(
        S3MediaClient client,
        string chatId,
        IReadOnlyList<FileAttachment> attachments,
        Func<FileAttachment, Task<byte[]?>> readBytes,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        var refs = new List<MediaAttachmentRef>();
        var notices = new List<string>();

        foreach (var att in attachments)
        {
            // Cancellation is checked before each file and also passed to both client calls, so it
            // can end the whole batch.
            ct.ThrowIfCancellationRequested();

            byte[]? bytes;
            try
            {
                // A reader that throws is treated like one returning no bytes, and the file gets a
                // "file unreadable" notice.
                bytes = await readBytes(att).ConfigureAwait(false);
            }
            catch
            {
                bytes = null;
            }

            if (bytes == null || bytes.Length == 0)
            {
                notices.Add(BuildNotice(att.FileName, "file unreadable"));
                continue;
            }

            var contentType = GuessContentType(att.FileName);
            var init = await client.UploadInitAsync(chatId, att.FileName, contentType, bytes.Length, ct).ConfigureAwait(false);
            if (!init.Ok || init.PresignedPost == null)
            {
                // The server's reason wins; without one, an over-capacity reply becomes "file too
                // large".
                var reason = init.Reason ?? (init.OverCapacity ? "file too large" : "upload could not be started");
                notices.Add(BuildNotice(att.FileName, reason));
                continue;
            }

            // The same progress reporter is handed to every file's post.
            var post = await client.PostToS3Async(init.PresignedPost, bytes, att.FileName, contentType, progress, ct).ConfigureAwait(false);
            if (!post.Success)
            {
                notices.Add(BuildNotice(att.FileName, post.Reason ?? "S3 rejected the upload"));
                continue;
            }

            // MediaId comes from the init response, not from the S3 post.
            refs.Add(new MediaAttachmentRef
            {
                LocalPath = att.FilePath,
                MediaId = init.MediaId.ToString(),
                FileName = att.FileName,
                IsScreenshot = att.IsScreenshot
            });
            bytes = null;
        }

        return new UploadOutcome(refs, notices);
    }

    public static string BuildNotice(string fileName, string reason) =>
        $"Cross-device rendering unavailable for {fileName} (upload failed: {reason})";

    // Explicit extension-to-MIME map; unknown extensions are sent as octet-stream.
    private static string GuessContentType(string fileName)
    {
        // Extensions compare case-insensitively, so "Report.JPEG" is sent as image/jpeg.
        return Path.GetExtension(fileName).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            ".ico" => "image/x-icon",
            ".pdf" => "application/pdf",
            ".txt" or ".log" or ".md" => "text/plain",
            ".json" => "application/json",
            ".svg" => "image/svg+xml",
            _ => "application/octet-stream"
        };
    }
}
