using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using QuaraLia.Core;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Mesh;

namespace QuaraLia.Headless;

/// <summary>
/// The browser-action journal — the human-legible mirror of every
/// browser tool action, written by whichever host owns the live CDP WebView.
///
/// <para>
/// <b>Availability decision (recorded):</b> <c>browser.*</c> runs in the QuaraLia
/// window process, so a headless relay has no live CDP host, and it must
/// never recreate one. The journal is therefore a <b>host-owned</b> effect
/// mirror applied from the command's own wire <i>output</i>. Nothing here re-runs a
/// browser operation: the <c>method</c>/params and outcome already completed
/// upstream, and the row written below is a disposable mirror.
/// </para>
///
/// <para>
/// <b>Forensic capture = method + params.</b> Every browser.* command line, the
/// outcome code and the timestamp.
/// </para>
///
/// <para>
/// <b>Privacy boundary:</b> the journal stores action PARAMS verbatim —
/// sign-in navigations may carry credentials in their params. The file is local to
/// the user, never posted anywhere, and capped by size-based 1-level rotation.
/// </para>
///
/// <para>
/// <b>Crash-safe append.</b> The append is a single write of one complete
/// record line — no compound rename, so no compound-rename hazard. A journal write
/// failure is logged once and swallowed, because a broken mirror must not deny the
/// agent a response for an action that already ran.
/// </para>
/// </summary>
internal static class BrowserActionJournal
{
    /// <summary>The local journal path: <c>QuaraLia\browser-actions.jsonl</c> under the app's state root.</summary>
    internal static readonly string JournalPath =
        Path.Combine(AppPaths.StateRoot, "QuaraLia", "browser-actions.jsonl");

    /// <summary>
    /// The rotated generation sits in the same directory as the live file, so the Move below is a
    /// same-directory rename rather than a copy.
    /// </summary>
    private static readonly string RotatedPath = Path.Combine(
        Path.GetDirectoryName(JournalPath)!, "browser-actions.1.jsonl");

    /// <summary>
    /// A static lock, so every Append in this process takes turns for both rotation and the write;
    /// it does not coordinate with other processes.
    /// </summary>
    private static readonly object _writeLock = new();

    /// <summary>
    /// The journal is a mirror, not the agent's product — its failure (disk full,
    /// permissions, an oversized file that beats rotation) must never hang the
    /// command's response after the browser action already RAN. Failures are logged
    /// once until an append succeeds again.
    /// </summary>
    private static int _appendFailureLogged;

    /// <summary>Rotation is as much a mirror operation as append: a failure here
    /// gets the same degrade.</summary>
    private static int _rotateFailureLogged;

    /// <summary>Size cap before 1-level rotation (<c>browser-actions.1.jsonl</c>).</summary>
    private const long MaxBytes = 5 * 1024 * 1024;

    private static readonly JsonWriterOptions WriterOptions = new()
    {
        // Literal URL bytes — `+`/`=`/`/` in tokens and signed-URL query values must
        // stay greppable, not become \uXXXX escapes.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// Appends one record as a single self-contained JSON object, one per line.
    /// An IO failure is logged once and swallowed — a broken mirror must not deny the
    /// agent a response for an action that already ran.
    /// </summary>
    internal static void Append(BrowserActionRecord record)
    {
        // The whole rotate-then-append sequence is one critical section: two
        // concurrent command jobs both observing an over-cap file and both doing the
        // Move+append interleaved would silently OVERWRITE the rotated generation
        // (Move's overwrite flag) with a truncated one-record file.
        lock (_writeLock)
        {
            try
            {
                // Needed on first use because AppendAllBytes does not create missing directories;
                // when the directory already exists this is a no-op.
                Directory.CreateDirectory(Path.GetDirectoryName(JournalPath)!);
                // This pre-append check also catches a file that an earlier failed rotation left
                // over the cap.
                RotateIfOversized();
                // Compose then ONE append write: a forensic reader mid-follow must
                // never see a meaningless fragment.
                File.AppendAllBytes(JournalPath, Serialize(record));
                // A burst of large journaled params can leave the live file far over
                // its cap in one command — so the file must stay cap-bounded AFTER the
                // append too, not only before it. The next append then opens a
                // genuinely small file.
                RotateIfOversized();
                // Re-arms the one-shot log, so the next separate outage is reported once more.
                Interlocked.Exchange(ref _appendFailureLogged, 0);
            }
            catch (Exception e)
            {
                // Exchange returns the previous flag, so only the 0→1 transition logs; later
                // failures in the same outage stay silent.
                if (Interlocked.Exchange(ref _appendFailureLogged, 1) == 0)
                {
                    CoreDiagnostics.Log(
                        "BROWSER_JOURNAL",
                        $"append failed (further append failures not logged): " +
                        $"{e.GetType().Name}: {e.Message}");
                }
            }
        }
    }

    /// <summary>
    /// One complete JSON object per line, UTF-8. Parameters are embedded RAW (already
    /// valid JSON from the client) under a <c>params</c> member; params that do not
    /// parse are recorded as a marker string instead.
    /// </summary>
    internal static byte[] Serialize(BrowserActionRecord record)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, WriterOptions))
        {
            writer.WriteStartObject();
            // SpecifyKind relabels the value without converting it: a local time passed in is
            // written as if it were already UTC. The "o" format then ends in Z.
            writer.WriteString(
                "ts",
                DateTime.SpecifyKind(record.TimestampUtc, DateTimeKind.Utc).ToString("o"));
            writer.WriteString("method", record.Method);
            writer.WriteBoolean("ok", record.Ok);
            // errorCode and params are always present as keys, either null or a value, so every
            // line has the same key set.
            if (record.ErrorCode == null)
            {
                writer.WriteNull("errorCode");
            }
            else
            {
                writer.WriteString("errorCode", record.ErrorCode);
            }
            if (record.ParamsJson == null)
            {
                writer.WriteNull("params");
            }
            else
            {
                // The name is written before parsing, so the catch must still supply a value or
                // the object would be left with a dangling property name.
                writer.WritePropertyName("params");
                // Embed only if it parses — a client cannot forge an arbitrary raw
                // JSON fragment into the line.
                try
                {
                    // Any single JSON value parses, scalars included. WriteTo re-emits it through
                    // this non-indented writer, so multi-line input still becomes a one-line
                    // record.
                    using var doc = JsonDocument.Parse(record.ParamsJson);
                    doc.RootElement.WriteTo(writer);
                }
                catch (JsonException)
                {
                    writer.WriteStringValue("<unparseable params>");
                }
            }
            writer.WriteEndObject();
        }
        // Added after the writer's using block has flushed it, so the newline lands after the
        // closing brace.
        stream.WriteByte((byte)'\n');
        return stream.ToArray();
    }

    /// <summary>
    /// Renames an oversized live journal to the 1-level-old generation. The previous
    /// generation is replaced, and that discard is logged rather than left invisible.
    /// </summary>
    private static void RotateIfOversized()
    {
        try
        {
            var info = new FileInfo(JournalPath);
            // A file of exactly MaxBytes (5,242,880 bytes) stays; only a strictly larger one
            // rotates. A missing file is simply the first append.
            if (!info.Exists || info.Length <= MaxBytes)
            {
                return;
            }
            // Checked before the Move, because afterwards it can no longer tell whether an older
            // generation was discarded.
            bool previousGenerationExisted = File.Exists(RotatedPath);
            // Without overwrite, the Move would throw once browser-actions.1.jsonl exists, and
            // every later rotation would fail.
            File.Move(JournalPath, RotatedPath, overwrite: true);
            Interlocked.Exchange(ref _rotateFailureLogged, 0);
            CoreDiagnostics.Log(
                "BROWSER_JOURNAL",
                previousGenerationExisted
                    ? $"rotated at {info.Length} bytes; previous {RotatedPath} DISCARDED"
                    : $"rotated at {info.Length} bytes to {RotatedPath}");
        }
        catch (Exception e)
        {
            // A failed rotation must not fail the append either — the append still
            // proceeds and the file may exceed the cap until rotation succeeds — but
            // it is LOUD once: an invisible rotation failure is exactly the class of
            // mirror fault this feature refuses.
            if (Interlocked.Exchange(ref _rotateFailureLogged, 1) == 0)
            {
                CoreDiagnostics.Log(
                    "BROWSER_JOURNAL",
                    $"rotation failed (further rotation failures not logged): " +
                    $"{e.GetType().Name}: {e.Message}");
            }
        }
    }
}
