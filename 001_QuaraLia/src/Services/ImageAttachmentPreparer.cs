/*
 * Swaps an oversized image attachment for a smaller re-encoded copy in a temp folder, and can
 * later point it back to the source file. TryPrepareImageForSend reads the file and checks it
 * against a byte target, or against a pixel-edge limit through the supplied probe. When either is
 * exceeded it calls the supplied downscaler and, if the result is usable, rewrites FilePath and
 * FileName and records the first path in OriginalFilePath. The ImagePrepared flag limits
 * preparation to one pass per attachment, but it is cleared on read, size or write failure so a
 * later call can retry. RestoreOriginalIfCopyMissing undoes the swap when the copy has vanished.
 */
using System;
using System.IO;
using QuaraLia.Core.Models;

namespace QuaraLia.Services
{
    internal static class ImageAttachmentPreparer
    {
        private const long TargetBytes = 3_325_000L;

        private const long InlineCapBytes = 3_500_000L;

        private const long MaxSourceBytes = 100L * 1024 * 1024;

        internal static bool TryPrepareImageForSend(
            FileAttachment att,
            Func<byte[], long, byte[]?> downscaler,
            Func<byte[], int?> longEdgeProbe,
            string tempRoot)
        {
            // The flag is set before the type checks, so non-images and GIFs are not examined
            // again.
            if (att.ImagePrepared) return false;

            att.ImagePrepared = true;

            if (!att.IsImage) return false;

            if (string.Equals(Path.GetExtension(att.FileName), ".gif", StringComparison.OrdinalIgnoreCase))
                return false;

            byte[] bytes;
            try
            {
                // Sources over 100 MiB are never read.
                if (new FileInfo(att.FilePath).Length > MaxSourceBytes)
                {
                    att.ImagePrepared = false;
                    return false;
                }
                bytes = File.ReadAllBytes(att.FilePath);
            }
            catch
            {
                att.ImagePrepared = false;
                return false;
            }

            bool overBytes = bytes.Length > TargetBytes;
            // The edge probe runs only when the byte size is within target, and never on PNG data;
            // a 2 MB JPEG with a 4000-pixel edge exceeds MaxEdge (2576) and is still downscaled.
            bool overPixels = !overBytes &&
                !ImageDownscaleService.IsPngMagic(bytes) &&
                longEdgeProbe(bytes) is > ImageDownscaleService.MaxEdge;
            if (!overBytes && !overPixels) return false;

            byte[]? replacement = downscaler(bytes, TargetBytes);

            // A result above TargetBytes but no larger than 3,500,000 bytes and smaller than the
            // source is still accepted.
            if (replacement == null || replacement.Length >= bytes.Length || replacement.Length > InlineCapBytes)
                return false;

            try
            {
                // The extension follows the encoded bytes, so a PNG re-encoded as JPEG becomes
                // stem.jpg.
                string ext = ImageDownscaleService.IsPngMagic(replacement) ? ".png" : ".jpg";
                Directory.CreateDirectory(tempRoot);
                string target = Path.Combine(tempRoot, $"compressed_{Guid.NewGuid():N}{ext}");
                File.WriteAllBytes(target, replacement);

                string stem = Path.GetFileNameWithoutExtension(att.FileName);
                if (string.IsNullOrEmpty(stem)) stem = "image";
                // An already saved original is kept rather than replaced by a temp path.
                if (string.IsNullOrEmpty(att.OriginalFilePath)) att.OriginalFilePath = att.FilePath;
                att.FilePath = target;
                att.FileName = stem + ext;

                return true;
            }
            catch
            {
                att.ImagePrepared = false;
                return false;
            }
        }

        internal static bool RestoreOriginalIfCopyMissing(FileAttachment att)
        {
            string original = att.OriginalFilePath;
            if (string.IsNullOrEmpty(original)) return false;
            if (string.Equals(original, att.FilePath, StringComparison.OrdinalIgnoreCase)) return false;

            try
            {
                // A restore happens only when the copy is gone and the original exists; an I/O
                // error means no restore.
                if (File.Exists(att.FilePath)) return false;
                if (!File.Exists(original)) return false;
            }
            catch { return false; }

            att.FilePath = original;
            string restoredName = Path.GetFileName(original);
            // An original without an extension leaves the compressed FileName in place.
            if (!string.IsNullOrEmpty(Path.GetExtension(restoredName)))
                att.FileName = restoredName;
            // Clearing both lets a later TryPrepareImageForSend compress again from the original.
            att.OriginalFilePath = null;
            att.ImagePrepared = false;
            return true;
        }
    }
}
