using System.Collections.Frozen;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services.Experience;

/// <summary>
/// Skip is the zero value, so default(CaseVerdict) and every failure path in ProcessOutput read as
/// Skip.
/// </summary>
public enum CaseVerdict { Skip, Create }

/// <summary>
/// CaseFilePath and CaseId are set only for Create; FullText always carries the unmodified agent
/// output.
/// </summary>
public record CaseCreationResult(
	CaseVerdict Verdict,
	string? CaseFilePath,
	string? CaseId,
	string? FullText);

/// <summary>
/// Detects case-creation verdicts in agent output, parses case markdown,
/// and writes case files to disk while updating _index.json.
/// </summary>
public sealed class ExperienceCaseWriter {
	private readonly string _workingDirectory;

	/// <summary>
	/// An empty working directory is accepted here and rejected only at write time, where
	/// ProcessOutput turns the exception into a Skip.
	/// </summary>
	public ExperienceCaseWriter(string workingDirectory) {
		_workingDirectory = workingDirectory;
	}

	/// <summary>
	/// Locates the closing <c>---</c> of the YAML frontmatter, supporting both LF and CRLF line
	/// endings and a trailing '---' without a newline. Returns the offset of the line ending
	/// before the closing '---' marker within <paramref name="markdown"/> and the line-ending
	/// (<c>"\r\n"</c> or <c>"\n"</c>) to emit before inserted lines. Offset is -1 when no closing
	/// marker is found (e.g. truncated case where only the opening '---' exists).
	/// </summary>
	internal static (int Offset, string LineEnding) FindFrontmatterClosing(string markdown) {
		var trimmed = markdown.TrimStart();

		// Not a frontmatter block — assume LF for any future inserts
		if (!trimmed.StartsWith("---", StringComparison.Ordinal)) return (-1, "\n");

		// Skip past the opening '---' (after leading whitespace, if any) to avoid matching it
		var searchStart = markdown.Length - trimmed.Length; // offset of the opening '---'
		var opening = searchStart + 3;                       // character after opening '---'

		// Standard frontmatter: closing '---' on its own line, detect CRLF first
		// then LF so a '\r\n---\r\n' file isn't caught by the shorter '\n---\n' pattern
		var crlfIdx = markdown.IndexOf("\r\n---\r\n", opening, StringComparison.Ordinal);
		if (crlfIdx >= 0) return (crlfIdx, "\r\n");
		// Example: "---\na: 1\n---\nbody" gives (8, "\n"). Index 8 is the newline before the
		// closing '---', so inserting at 8 + 1 lands at the start of that line.
		var lfIdx = markdown.IndexOf("\n---\n", opening, StringComparison.Ordinal);
		if (lfIdx >= 0) return (lfIdx, "\n");

		// Trailing '---' without a newline after it
		if (markdown.EndsWith("\r\n---", StringComparison.Ordinal))
			return (markdown.Length - 5, "\r\n");
		// Checked after the CRLF form because "\r\n---" also ends with "\n---". Length - 4 points
		// at the '\n' before the marker.
		if (markdown.EndsWith("\n---", StringComparison.Ordinal))
			return (markdown.Length - 4, "\n");

		// No closing marker found — don't insert
		return (-1, "\n");
	}

	/// <summary>
	/// Process agent output: detect SKIP/CREATE verdict and write case file if CREATE.
	/// </summary>
	public CaseCreationResult ProcessOutput(string fullText) {
		var verdict = DetectVerdict(fullText);

		if (verdict == CaseVerdict.Skip) {
			// This only logs. A SKIP whose tail contains "update" in any casing, including words
			// like "updated", still returns a plain Skip.
			var lastSkip = fullText.LastIndexOf("CASE_VERDICT: SKIP", StringComparison.OrdinalIgnoreCase);
			if (lastSkip >= 0) {
				var skipTail = fullText.Substring(lastSkip);
				if (skipTail.Contains("update", StringComparison.OrdinalIgnoreCase)) {
					CoreDiagnostics.Log("EXPERIENCE_CREATOR", "SKIP verdict with update suggestion — check output for details");
				}
			}
			return new CaseCreationResult(CaseVerdict.Skip, null, null, fullText);
		}

		// CREATE verdict: anchor on the LAST occurrence of the marker, mirroring DetectVerdict.
		// An example marker quoted earlier in the output must not be treated as the real verdict.
		var lastCreate = fullText.LastIndexOf("CASE_VERDICT: CREATE", StringComparison.OrdinalIgnoreCase);
		if (lastCreate < 0) {
			return new CaseCreationResult(CaseVerdict.Skip, null, null, fullText);
		}
		// Markers are searched only after the final verdict, so META and CASE blocks quoted before
		// it are ignored. Both blocks must follow the verdict line.
		var textFromVerdict = fullText.Substring(lastCreate);
		var caseMarkdown = ExtractBetweenMarkers(textFromVerdict, "===CASE_START===", "===CASE_END===");
		var metaJson = ExtractBetweenMarkers(textFromVerdict, "===META_START===", "===META_END===");

		if (string.IsNullOrWhiteSpace(caseMarkdown)) {
			CoreDiagnostics.Log("EXPERIENCE_CREATOR", "CREATE verdict but no case markdown found");
			return new CaseCreationResult(CaseVerdict.Skip, null, null, fullText);
		}

		// Any failure while numbering, writing or indexing degrades to Skip with a log line, so
		// the result looks like a deliberate skip.
		try {
			var (caseId, caseFilePath) = WriteCaseToDisk(caseMarkdown, metaJson);
			return new CaseCreationResult(CaseVerdict.Create, caseFilePath, caseId, fullText);
		} catch (Exception ex) {
			CoreDiagnostics.Log("EXPERIENCE_CREATOR", $"Failed to write case: {ex.Message}");
			return new CaseCreationResult(CaseVerdict.Skip, null, null, fullText);
		}
	}

	/// <summary>
	/// Detects the verdict from agent output. Anchors on the LAST occurrence of the
	/// marker: the agent prompt itself quotes both marker strings as instructions
	/// earlier in the text, so the final real verdict is the most recent one.
	/// </summary>
	public static CaseVerdict DetectVerdict(string text) {
		var lastCreate = text.LastIndexOf("CASE_VERDICT: CREATE", StringComparison.OrdinalIgnoreCase);
		var lastSkip = text.LastIndexOf("CASE_VERDICT: SKIP", StringComparison.OrdinalIgnoreCase);
		if (lastCreate < 0 && lastSkip < 0) {
			return CaseVerdict.Skip;
		}
		// A tie cannot occur: the two marker texts differ, so they never start at one index, and
		// the both-missing case has already returned.
		if (lastSkip > lastCreate) {
			return CaseVerdict.Skip;
		}
		return CaseVerdict.Create;
	}

	/// <summary>
	/// Takes the first start marker and the first end marker after it, ordinal and case-sensitive,
	/// unlike the verdict search. Example: "x===A=== hi ===B===" yields "hi". Returns null when
	/// either marker is missing and empty when the markers are adjacent.
	/// </summary>
	public static string? ExtractBetweenMarkers(string text, string startMarker, string endMarker) {
		var startIdx = text.IndexOf(startMarker, StringComparison.Ordinal);
		if (startIdx < 0) return null;
		startIdx += startMarker.Length;

		var endIdx = text.IndexOf(endMarker, startIdx, StringComparison.Ordinal);
		if (endIdx < 0) return null;

		return text[startIdx..endIdx].Trim();
	}

	/// <summary>
	/// Write the case markdown to experience/cases/ and update _index.json.
	/// </summary>
	private (string CaseId, string CaseFilePath) WriteCaseToDisk(string caseMarkdown, string? metaJson) {
		if (string.IsNullOrEmpty(_workingDirectory)) {
			throw new InvalidOperationException("Working directory not configured");
		}

		// Parse meta
		string slug = "auto-created";
		string? summary = null;
		string severity = "important";
		string scope = "project-specific";
		string[]? tags = null;
		string? trigger = null;

		if (!string.IsNullOrEmpty(metaJson)) {
			try {
				using var doc = JsonDocument.Parse(metaJson);
				var root = doc.RootElement;
				if (root.TryGetProperty("slug", out var slugProp))
					slug = slugProp.GetString() ?? slug;
				if (root.TryGetProperty("summary", out var summaryProp))
					summary = summaryProp.GetString();
				if (root.TryGetProperty("severity", out var sevProp))
					severity = sevProp.GetString() ?? severity;
				if (root.TryGetProperty("scope", out var scopeProp))
					scope = scopeProp.GetString() ?? scope;
				// The comparison is ordinal, so "Universal" also becomes project-specific.
				if (scope != "project-specific" && scope != "universal")
					scope = "project-specific";  // normalize invalid values
				if (root.TryGetProperty("trigger", out var trigProp))
					trigger = trigProp.GetString();
				// Blank entries are dropped. An array that ends up empty stays [] in the index;
				// the "auto-created" fallback applies only when tags is absent or not an array.
				if (root.TryGetProperty("tags", out var tagsProp) && tagsProp.ValueKind == JsonValueKind.Array) {
					tags = tagsProp.EnumerateArray()
						.Select(t => t.GetString() ?? "")
						.Where(t => t.Length > 0)
						.ToArray();
				}
			} catch (Exception ex) when (ex is JsonException or InvalidOperationException) {
				// Malformed meta is not fatal; the case is still written with the defaults above.
				CoreDiagnostics.Log("EXPERIENCE_CREATOR", $"Failed to parse meta JSON: {ex.Message}");
			}
		}

		// Numbering, the case file write and the index rewrite all happen under one lock. Two
		// writers in this process therefore cannot take the same number or lose each other's
		// entry.
		lock (ExperienceBriefs.DiskLock) {
			var casesDir = ExperienceBriefs.CasesDir(_workingDirectory);
			Directory.CreateDirectory(casesDir);

			// Load existing index FIRST so the high-water can consider its entries
			var indexPath = ExperienceBriefs.IndexPath(_workingDirectory);
			var existingIndex = LoadIndex(indexPath);

			// Next case number: high-water across BOTH _index.json and the on-disk
			// case-NNN-*.md files, so a case file missing from the index is never overwritten
			var maxCaseNum = MaxCaseNumberOnDisk(casesDir);
			foreach (var existing in existingIndex) {
				if (existing.ValueKind != JsonValueKind.Object
					|| !existing.TryGetProperty("id", out var idElem)) continue;
				if (idElem.ValueKind != JsonValueKind.String) {
					CoreDiagnostics.Log("EXPERIENCE_CREATOR",
						$"_index.json entry with a non-string id ({idElem.ValueKind}) ignored for the case-number high-water");
					continue;
				}
				var id = idElem.GetString() ?? "";
				// Index ids must parse in full after "case-". "case-021b" is ignored here, while
				// MaxCaseNumberOnDisk reads 21 from such a file name.
				if (id.StartsWith("case-", StringComparison.Ordinal)
					&& int.TryParse(id.AsSpan(5), out var n)) {
					maxCaseNum = Math.Max(maxCaseNum, n);
				}
			}
			var caseNum = maxCaseNum + 1;
			// D3 sets a minimum width: 7 gives case-007, 1000 gives case-1000.
			var caseId = $"case-{caseNum:D3}";
			var slugSafe = slug.ToLowerInvariant();
			// Example: "Fix DB Pool!" becomes "fixdbpool". Spaces and non-ASCII letters are
			// removed, not replaced by hyphens.
			slugSafe = Regex.Replace(slugSafe, @"[^a-z0-9\-_]", "");
			if (slugSafe.Length > 80) slugSafe = slugSafe[..80];
			if (string.IsNullOrEmpty(slugSafe)) slugSafe = "auto-created";

			var fileName = $"{caseId}-{slugSafe}.md";
			var filePath = Path.Combine(casesDir, fileName);

			// Generate unique global_case_id and inject into frontmatter
			var globalId = Guid.NewGuid().ToString();

			// Replace the global_case_id line (placeholder AUTOGENERATED) with the real UUID.
			// Only the frontmatter is searched, so a body line mentioning the field is never touched
			var (fmClose, lineEnding) = FindFrontmatterClosing(caseMarkdown);
			// With no closing marker, the whole text is searched for the id line.
			var frontmatter = fmClose >= 0 ? caseMarkdown[..fmClose] : caseMarkdown;
			var mId = GlobalCaseIdRegex.Match(frontmatter);
			if (mId.Success) {
				caseMarkdown = caseMarkdown[..mId.Index]
					+ "global_case_id: " + globalId
					+ caseMarkdown[(mId.Index + mId.Length)..];
			} else if (fmClose < 0) {
				// No closing '---' — a truncated case must not get global_case_id
				// injected into its body
				CoreDiagnostics.Log("EXPERIENCE_CREATOR", "Frontmatter closing '---' not found (possibly truncated); skipping global_case_id injection");
			} else {
				// The agent omitted the line entirely. Insert the id line right before
				// the closing '---' so every accepted case keeps a non-null id in _index.json.
				caseMarkdown = caseMarkdown.Insert(fmClose + lineEnding.Length, "global_case_id: " + globalId + lineEnding);
			}

			// Size gate: 50 KB byte limit
			var byteLen = Encoding.UTF8.GetByteCount(caseMarkdown);
			// The limit is 51200 bytes (50 × 1024), counted in UTF-8 after the id is injected. The
			// truncation notice is appended after the cut, so a truncated file exceeds 51200 bytes
			// by the notice's length.
			if (byteLen > 51200) {
				// Example: 102400 bytes in 60000 chars gives ratio 0.5, so safeLen = 60000 × 0.5 ×
				// 0.9 = 27000 chars.
				var ratio = 51200.0 / byteLen;
				// 0.9 safety margin to ensure truncated content is under 50 KB
				var safeLen = (int)(caseMarkdown.Length * ratio * 0.9);

				// Protect the full frontmatter (opening + closing '---') from truncation.
				// Use the same detection as the injection block so truncated/partial
				// frontmatter (no closing '---') doesn't protect the opening delimiter.
				var (fmClosePos, fmLineEnd) = FindFrontmatterClosing(caseMarkdown);
				// fmEnd stays 0 when there is no closing marker, so the cut may then fall
				// anywhere.
				int fmEnd = 0;
				bool allowOversize = false;
				if (fmClosePos >= 0) {
					// Protect closing '---' plus the line ending after it
					var afterClosing = fmClosePos + fmLineEnd.Length + 3; // after "---"
					// Example: "---\na: 1\n---\nbody" has fmClosePos 8 with LF, so afterClosing =
					// 8 + 1 + 3 = 12 and fmTotal = 13, the first body char.
					var fmTotal = Math.Min(afterClosing + fmLineEnd.Length, caseMarkdown.Length);
					fmEnd = fmTotal;
					if (safeLen < fmTotal) {
						// Guard: if even the full frontmatter exceeds 50 KB, allow oversize
						// rather than destroying the YAML delimiter
						if (Encoding.UTF8.GetByteCount(caseMarkdown[..fmTotal]) > 51200) {
							CoreDiagnostics.Log("EXPERIENCE_CREATOR", $"Frontmatter alone exceeds {50}KB limit — allowing oversized file to preserve YAML integrity");
							safeLen = caseMarkdown.Length; // no truncation
							allowOversize = true;
						} else {
							safeLen = fmTotal;
						}
					}
				}
				// Safety net: binary search for exact max chars within 50 KB.
				// safeLen is a char count but 50 KB is a UTF-8 byte limit — multibyte chars
				// use up to 4 bytes, so the initial estimate can overshoot even at 0.9 ratio.
				if (!allowOversize && safeLen > fmEnd && Encoding.UTF8.GetByteCount(caseMarkdown[..safeLen]) > 51200) {
					int lo = fmEnd, hi = safeLen;
					while (lo < hi) {
						// Rounding mid up keeps the loop progressing when hi = lo + 1. It ends on
						// the longest fitting prefix above fmEnd, or on fmEnd if none fits.
						int mid = lo + (hi - lo + 1) / 2;
						if (Encoding.UTF8.GetByteCount(caseMarkdown[..mid]) <= 51200)
							lo = mid; else hi = mid - 1;
					}
					safeLen = lo;
				}
				// Never cut inside a surrogate pair — a lone high surrogate at the
				// cut makes the file invalid UTF-8 on write. Drop it instead.
				if (safeLen > 0 && char.IsHighSurrogate(caseMarkdown[safeLen - 1]))
					safeLen--;
				if (safeLen < caseMarkdown.Length) {
					caseMarkdown = caseMarkdown[..safeLen] + "\n\n[truncated — exceeded 50KB limit]";
				}
			}

			// Atomic write
			FileHelper.AtomicWrite(filePath, caseMarkdown);

			CoreDiagnostics.Log("EXPERIENCE_CREATOR", $"Wrote case file: {fileName} (global_id={globalId})");

			// Update _index.json
			var newEntry = new {
				id = caseId,
				global_case_id = globalId,  // unique UUID for deduplication/cohort
				date = DateTime.UtcNow.ToString("yyyy-MM-dd"),
				severity = severity ?? "important",  // critical|important
				scope = scope,  // project-specific|universal
				tags = tags ?? new[] { "auto-created" },
				trigger = trigger ?? "",  // trigger keywords for vector search
				summary = summary ?? slugSafe,
				path = $"cases/{fileName}"
			};
			existingIndex.Add(JsonSerializer.SerializeToElement(newEntry, JsonDefaults.Options));

			// Write updated index ATOMICALLY — prevents corruption on power loss
			var updatedJson = JsonSerializer.Serialize(existingIndex, JsonDefaults.Options);
			// The case file is written before the index, so a failure between the two leaves a
			// file without an entry. MaxCaseNumberOnDisk still counts that file, so its number is
			// never reused.
			FileHelper.AtomicWrite(indexPath, updatedJson);

			CoreDiagnostics.Log("EXPERIENCE_CREATOR", $"Updated _index.json with {caseId}");

			return (caseId, filePath);
		}
	}

	/// <summary>
	/// Load _index.json. A missing file is a clean empty index. An existing but
	/// unparseable file is MOVED ASIDE (preserved for diagnosis) rather than
	/// overwritten by the next write. Entries are deep-cloned so they survive
	/// disposal of the parse document.
	/// </summary>
	private static List<JsonElement> LoadIndex(string indexPath) {
		// Read errors other than JSON parsing propagate, and ProcessOutput then returns Skip.
		if (!File.Exists(indexPath)) return new List<JsonElement>();
		var content = File.ReadAllText(indexPath);
		try {
			using var doc = JsonDocument.Parse(content);
			// A parseable document whose root is not an array is moved aside like a parse failure.
			if (doc.RootElement.ValueKind != JsonValueKind.Array) {
				PreserveUnusableIndex(indexPath, "root element is not an array");
				return new List<JsonElement>();
			}
			return doc.RootElement.EnumerateArray().Select(e => e.Clone()).ToList();
		} catch (JsonException ex) {
			PreserveUnusableIndex(indexPath, ex.Message);
			return new List<JsonElement>();
		}
	}

	/// <summary>
	/// Move an unusable _index.json aside to a timestamped .corrupt-* path (preserving
	/// the original content for diagnosis) and log. Best-effort: on failure the file is
	/// left in place and the caller rebuilds from empty.
	/// </summary>
	private static void PreserveUnusableIndex(string indexPath, string reason) {
		try {
			// Names follow _index.json.corrupt-yyyyMMddTHHmmssZ in UTC. Overwrite is true, so two
			// failures within one second keep only the later copy.
			var preserved = $"{indexPath}.corrupt-{DateTime.UtcNow:yyyyMMdd'T'HHmmss'Z'}";
			File.Move(indexPath, preserved, true);
			CoreDiagnostics.Log("EXPERIENCE_CREATOR", $"Unusable _index.json ({reason}) moved to {Path.GetFileName(preserved)}; rebuilding index");
		} catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
			CoreDiagnostics.Log("EXPERIENCE_CREATOR", $"Unusable _index.json ({reason}) could not be preserved: {ex.Message}");
		}
	}

	/// <summary>
	/// Highest <c>case-NNN</c> number among the on-disk case files (digit run only, so a
	/// suffix like <c>case-021b-</c> still counts). 0 if none; caller adds 1.
	/// </summary>
	internal static int MaxCaseNumberOnDisk(string casesDir) {
		if (!Directory.Exists(casesDir)) return 0;
		var max = 0;
		foreach (var filePath in Directory.EnumerateFiles(casesDir, "*.md")) {
			var name = Path.GetFileNameWithoutExtension(filePath);
			// This prefix check ignores case, unlike the index-id check, so CASE-004-x.md still
			// counts toward numbering.
			if (!name.StartsWith("case-", StringComparison.OrdinalIgnoreCase)) continue;
			var numSpan = name.AsSpan(5);
			// Take only the leading digit run so "case-021b-slug" yields 21
			var digitEnd = 0;
			while (digitEnd < numSpan.Length && char.IsAsciiDigit(numSpan[digitEnd])) digitEnd++;
			// A digit run too long for int fails TryParse, and that file is ignored for numbering.
			if (digitEnd > 0 && int.TryParse(numSpan[..digitEnd], out var n)) {
				max = Math.Max(max, n);
			}
		}
		return max;
	}

	/// <summary>
	/// Language codes, compared case-insensitively.
	/// </summary>
	public static readonly FrozenSet<string> TranslationLanguageCodes =
		new HashSet<string> {
			"en", "de", "fr", "es", "ru", "uk", "zh", "ja", "ko", "pt", "it", "ar", "hi", "tr", "nl", "pl", "sv", "cs", "ro", "hu"
		}.ToFrozenSet(StringComparer.OrdinalIgnoreCase);

	// Matches the global_case_id line including its value.
	private static readonly Regex GlobalCaseIdRegex = new(
		@"global_case_id:[^\S\r\n]*[^\r\n]*",
		RegexOptions.Compiled);
}
