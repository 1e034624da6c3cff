/*
 * Stores one expertise digest per chat as a JSON file named after the normalized chat id, in a
 * single directory that defaults to a folder under the application state root. Save checks
 * document text sizes, stamps the version and update time, then serializes and writes under a
 * lock. Load reads the file back under the same lock and rejects any file of another version.
 * Exists and Delete return false for ids that fail normalization, and ListChatIds recovers ids
 * from file names without taking the lock.
 */
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Models;
using System.Text;
using System.Text.Json;

namespace QuaraLia.Core.Services;

public sealed class ExpertiseDigestService
{
    /// <summary>
    /// Written into every saved digest; Load throws NotSupportedException for any file whose
    /// Version differs, so raising this value makes existing files unloadable.
    /// </summary>
    private const int CurrentVersion = 1;

    /// <summary>
    /// Both caps count UTF-8 bytes of document text, not characters: this one per document, the
    /// next for the sum over all documents.
    /// </summary>
    internal const long MaxDocumentTextBytes = 262144L;

    internal const long MaxTotalDocumentTextBytes = 2097152L;

    private readonly string _dir;

    /// <summary>
    /// Serializes file access within this instance only; two instances on the same directory do not
    /// share it.
    /// </summary>
    private readonly object _lock = new object();

    public ExpertiseDigestService(string? dir = null)
    {
        _dir = dir ?? Path.Combine(AppPaths.StateRoot, "QuaraLia", "expertise");
    }

    private string PathFor(string chatId)
    {
        return Path.Combine(_dir, chatId + ".digest.json");
    }

    /// <summary>
    /// Keys the file by the digest's own SourceChatId; a null or invalid id makes the overload
    /// below throw ArgumentException.
    /// </summary>
    public void Save(ExpertiseDigest digest)
    {
        ArgumentNullException.ThrowIfNull(digest, "digest");
        Save(digest.SourceChatId, digest);
    }

    public void Save(string chatId, ExpertiseDigest digest)
    {
        ArgumentNullException.ThrowIfNull(digest, "digest");
        if (!ChatIdValidator.TryNormalize(chatId, out var normalized))
        {
            throw new ArgumentException("Cannot save an expertise digest: chat id '" + chatId + "' is empty or not a valid chat id.", "chatId");
        }

        // Size checks run before the lock and before any stamping, so an oversized digest is
        // rejected without touching disk or the object. Null documents are skipped and null text
        // counts as 0 bytes. The first document over the per-document cap throws, and the total is
        // checked only after every document passes. Example: three documents of 200,000 bytes each
        // pass singly and total 600,000, which is under the envelope cap.
        long total = 0L;
        foreach (DigestDocument doc in digest.Documents ?? new List<DigestDocument>())
        {
            if (doc == null)
            {
                continue;
            }

            int bytes = Encoding.UTF8.GetByteCount(doc.Text ?? "");
            if (bytes > MaxDocumentTextBytes)
            {
                throw new InvalidOperationException($"Cannot save expertise digest for chat '{normalized}': document '{doc.FileName}' text is {bytes} bytes, " + $"which exceeds the per-document cap of {MaxDocumentTextBytes} bytes.");
            }

            total += bytes;
        }

        if (total > MaxTotalDocumentTextBytes)
        {
            throw new InvalidOperationException($"Cannot save expertise digest for chat '{normalized}': total document text is {total} bytes, which exceeds " + $"the envelope cap of {MaxTotalDocumentTextBytes} bytes.");
        }

        // These stamps are set on the caller's object before the write, so they remain even if the
        // write below throws.
        digest.Version = CurrentVersion;
        digest.UpdatedUtc = DateTime.UtcNow;
        lock (_lock)
        {
            Directory.CreateDirectory(_dir);
            string path = PathFor(normalized);
            FileHelper.SweepAbandonedTemps(path);
            string json = JsonSerializer.Serialize(digest, ExpertiseDigestJsonContext.Default.ExpertiseDigest);
            FileHelper.AtomicWrite(path, json);
        }
    }

    /// <summary>
    /// Returns null only when the id fails normalization or no file exists. A present file that
    /// cannot be parsed, holds JSON null or has another version throws instead, and read errors
    /// from File.ReadAllText propagate.
    /// </summary>
    public ExpertiseDigest? Load(string chatId)
    {
        if (!ChatIdValidator.TryNormalize(chatId, out var normalized))
        {
            return null;
        }

        lock (_lock)
        {
            string path = PathFor(normalized);
            if (!File.Exists(path))
            {
                return null;
            }

            string text = File.ReadAllText(path);
            ExpertiseDigest? result;
            try
            {
                result = JsonSerializer.Deserialize(text, ExpertiseDigestJsonContext.Default.ExpertiseDigest);
            }
            catch (JsonException innerException)
            {
                throw new InvalidDataException("Expertise digest file '" + path + "' is corrupt and could not be parsed.", innerException);
            }

            if (result == null)
            {
                throw new InvalidDataException("Expertise digest file '" + path + "' deserialized to null (corrupt or empty).");
            }

            if (result.Version != CurrentVersion)
            {
                throw new NotSupportedException($"Cannot load expertise digest '{path}': version {result.Version}; this build supports version {CurrentVersion} only.");
            }

            return result;
        }
    }

    public bool Exists(string chatId)
    {
        if (!ChatIdValidator.TryNormalize(chatId, out var normalized))
        {
            return false;
        }

        lock (_lock)
        {
            return File.Exists(PathFor(normalized));
        }
    }

    /// <summary>
    /// Returns true only when a file existed and was deleted under the lock; an invalid id or an
    /// absent file gives false.
    /// </summary>
    public bool Delete(string chatId)
    {
        if (!ChatIdValidator.TryNormalize(chatId, out var normalized))
        {
            return false;
        }

        lock (_lock)
        {
            string path = PathFor(normalized);
            if (!File.Exists(path))
            {
                return false;
            }

            File.Delete(path);
            return true;
        }
    }

    /// <summary>
    /// Runs without the lock and returns an empty list on any exception. Ids are taken raw from
    /// file names and are not re-normalized.
    /// </summary>
    public IReadOnlyList<string> ListChatIds()
    {
        try
        {
            if (!Directory.Exists(_dir))
            {
                return Array.Empty<string>();
            }

            List<string> ids = new List<string>();
            foreach (string path in Directory.EnumerateFiles(_dir, "*.digest.json"))
            {
                string name = Path.GetFileName(path);
                // Requires the exact suffix under ordinal comparison and at least one character
                // before it, so a file named only ".digest.json" is skipped, while
                // "abc.digest.json" yields "abc".
                if (name.EndsWith(".digest.json", StringComparison.Ordinal) && name.Length > ".digest.json".Length)
                {
                    string text = name;
                    int startIndex = 0;
                    int length = ".digest.json".Length;
                    ids.Add(text.Substring(startIndex, text.Length - length));
                }
            }

            return ids;
        }
        catch
        {
            return Array.Empty<string>();
        }
    }
}
