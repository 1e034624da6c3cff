namespace QuaraLia.Core.Services
{
    /// <summary>
    /// Text is set only for Text results and Message only for Unavailable ones.
    /// </summary>
    public sealed record FilePreviewResult(PreviewKind Kind, string? Text, string? Message);

    /// <summary>
    /// Sorts a path into folder, image, text or unavailable by size and extension,
    /// and reads the first <see cref="MaxPreviewLines"/> lines of text files.
    /// Never throws; always returns a result object.
    /// </summary>
    public static class FilePreviewClassifier
    {
        /// <summary>Files larger than this are not previewed.</summary>
        public const long MaxPreviewBytes = 1_048_576; // 1 MB

        /// <summary>Maximum lines loaded into the preview pane.</summary>
        public const int MaxPreviewLines = 500;

        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".ico",
        };

        // SVG is XML-based text — route it to text preview instead of image preview.
        private static readonly HashSet<string> ForceTextExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".svg",
        };

        private static readonly HashSet<string> BinaryExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".exe", ".dll", ".zip", ".rar", ".7z", ".pdf",
            ".pdb", ".nupkg", ".woff", ".woff2", ".ttf",
            ".mp3", ".mp4", ".avi", ".mov",
        };

        public static FilePreviewResult Classify(string? path)
        {
            if (string.IsNullOrEmpty(path))
                return new(PreviewKind.Unavailable, null, "No path");
            // Folders are detected before the path is made absolute. A relative path resolves
            // against the current directory in both checks.
            if (Directory.Exists(path))
                return new(PreviewKind.Folder, null, null);

            string full;
            try
            {
                full = Path.GetFullPath(path);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return new(PreviewKind.Unavailable, null, "Invalid path");
            }

            FileInfo fi;
            try
            {
                fi = new FileInfo(full);
            }
            catch (Exception)
            {
                return new(PreviewKind.Unavailable, null, "Cannot read file");
            }

            if (!fi.Exists)
                return new(PreviewKind.Unavailable, null, "File not found");

            var length = fi.Length;
            var ext = Path.GetExtension(full);

            // Size is checked before extension, so an oversized image or binary reports its size.
            // For example, 3,145,728 bytes shows "3.0 MB", while exactly 1,048,576 bytes is still
            // previewed.
            if (length > MaxPreviewBytes)
            {
                var sizeMb = length / 1_048_576.0;
                return new(PreviewKind.Unavailable, null, $"Preview not available ({sizeMb:F1} MB)");
            }

            // Images → image preview; SVG falls through to text
            if (!ForceTextExtensions.Contains(ext) && ImageExtensions.Contains(ext))
                return new(PreviewKind.Image, null, null);

            // Known binary → no text preview
            if (BinaryExtensions.Contains(ext))
                return new(PreviewKind.Unavailable, null, "Binary file — preview not available");

            // Text path
            try
            {
                // Any extension not in the lists, including none at all, is read as text.
                var text = ReadFirstLines(full, MaxPreviewLines);
                return new(PreviewKind.Text, text, null);
            }
            catch (FileNotFoundException)
            {
                // The file can vanish between the Exists check and the open. FileNotFoundException
                // derives from IOException, so it must be caught first to keep its own message.
                return new(PreviewKind.Unavailable, null, "File not found");
            }
            catch (IOException)
            {
                return new(PreviewKind.Unavailable, null, "Cannot read file");
            }
            catch (UnauthorizedAccessException)
            {
                return new(PreviewKind.Unavailable, null, "Cannot read file");
            }
            catch (Exception ex)
            {
                // This catch-all keeps the never-throws contract.
                return new(PreviewKind.Unavailable, null, "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads the first <paramref name="maxLines"/> lines; the reader picks the encoding
        /// from a byte-order mark and otherwise uses UTF-8.
        /// </summary>
        private static string ReadFirstLines(string filePath, int maxLines)
        {
            var lines = new List<string>(maxLines);
            // ReadWrite sharing lets the preview open a file that another process holds open for
            // writing.
            using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            string? line;
            // The count is checked first so that no extra line is read once maxLines is reached.
            while (lines.Count < maxLines && (line = reader.ReadLine()) != null)
                lines.Add(line);
            // Original line terminators are replaced with Environment.NewLine, and no trailing
            // newline is kept.
            return string.Join(Environment.NewLine, lines);
        }
    }
}
