using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using QuaraLia.Core.Infrastructure;

namespace QuaraLia.Core.Services.Experience;

/// <summary>
/// Reads the maintenance agent's output (<see cref="ExperienceBriefs.BuildMaintenancePrompt"/>)
/// and applies its actions to the experience library: cases, _index.json and _rules.md.
/// </summary>
public sealed class ExperienceMaintenanceWriter {
	private const string ActionsNeeded = "MAINTENANCE_VERDICT: ACTIONS_NEEDED";
	private const string Clean = "MAINTENANCE_VERDICT: CLEAN";

	private readonly string _workingDirectory;

	public ExperienceMaintenanceWriter(string workingDirectory) {
		_workingDirectory = workingDirectory;
	}

	/// <summary>Every case file, in name order, each under a header line with its file name.</summary>
	public static string LoadAllCases(string workingDirectory) {
		var casesDir = ExperienceBriefs.CasesDir(workingDirectory);
		if (!Directory.Exists(casesDir)) return "";
		var sb = new StringBuilder();
		foreach (var file in Directory.EnumerateFiles(casesDir, "*.md").Order(StringComparer.Ordinal))
			sb.Append("=== ").Append(Path.GetFileName(file)).AppendLine(" ===").AppendLine(File.ReadAllText(file)).AppendLine();
		return sb.ToString();
	}

	/// <summary>
	/// True when the LAST verdict line asks for actions: the prompt quotes both verdicts, so the
	/// final one is the agent's own (as <see cref="ExperienceCaseWriter.DetectVerdict"/>).
	/// </summary>
	public static bool DetectVerdict(string text) =>
		text.LastIndexOf(ActionsNeeded, StringComparison.OrdinalIgnoreCase)
		> text.LastIndexOf(Clean, StringComparison.OrdinalIgnoreCase);

	public static MaintenanceResult ProcessOutput(string fullText) {
		if (!DetectVerdict(fullText))
			return new MaintenanceResult(false, new List<MaintenanceAction>(), ExtractReport(fullText), fullText);
		var fromVerdict = fullText[fullText.LastIndexOf(ActionsNeeded, StringComparison.OrdinalIgnoreCase)..];
		var json = ExperienceCaseWriter.ExtractBetweenMarkers(fromVerdict, "===ACTIONS_START===", "===ACTIONS_END===");
		var actions = json is null ? new List<MaintenanceAction>() : ParseActions(json);
		return new MaintenanceResult(actions.Count > 0, actions, ExtractReport(fromVerdict), fullText);
	}

	private static string ExtractReport(string text) =>
		ExperienceCaseWriter.ExtractBetweenMarkers(text, "===REPORT_START===", "===REPORT_END===") ?? "";

	/// <summary>The JSON action array; entries of an unknown type are skipped, malformed JSON gives none.</summary>
	public static List<MaintenanceAction> ParseActions(string json) {
		var actions = new List<MaintenanceAction>();
		try {
			using var doc = JsonDocument.Parse(json);
			if (doc.RootElement.ValueKind != JsonValueKind.Array) return actions;
			foreach (var e in doc.RootElement.EnumerateArray()) {
				if (e.ValueKind != JsonValueKind.Object) continue;
				MaintenanceActionType? type = Str(e, "type") switch {
					"merge" => MaintenanceActionType.MergeCases,
					"delete" => MaintenanceActionType.DeleteCase,
					"add_rule" => MaintenanceActionType.AddRule,
					"update_trigger" => MaintenanceActionType.UpdateTrigger,
					_ => null
				};
				if (type is { } t)
					actions.Add(new MaintenanceAction(t, Str(e, "sourceCaseId"), Str(e, "targetCaseId"), Str(e, "content"), Str(e, "reason")));
			}
		} catch (JsonException ex) {
			CoreDiagnostics.Log("EXPERIENCE_MAINTENANCE", $"Failed to parse actions JSON: {ex.Message}");
		}
		return actions;
	}

	private static string Str(JsonElement e, string name) =>
		e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

	/// <summary>
	/// Applies the actions in order under the library's disk lock: a merge appends its content to the
	/// target case, a delete removes the case file and its index entry, an added rule goes to
	/// _rules.md under its reason as heading, a trigger update rewrites the index entry and the
	/// case's frontmatter line. An action naming a case that isn't there is logged and skipped.
	/// </summary>
	public void ApplyActions(List<MaintenanceAction> actions) {
		lock (ExperienceBriefs.DiskLock) {
			var indexPath = ExperienceBriefs.IndexPath(_workingDirectory);
			var index = File.Exists(indexPath) ? JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(File.ReadAllText(indexPath)) ?? new() : new();
			foreach (var a in actions) {
				switch (a.Type) {
					case MaintenanceActionType.MergeCases when CaseFile(a.TargetCaseId) is { } target:
						File.AppendAllText(target, Environment.NewLine + Environment.NewLine + a.Content.Trim() + Environment.NewLine);
						break;
					case MaintenanceActionType.DeleteCase when CaseFile(a.SourceCaseId) is { } source:
						File.Delete(source);
						index.RemoveAll(entry => IdOf(entry) == a.SourceCaseId);
						break;
					case MaintenanceActionType.AddRule:
						var rulesPath = ExperienceBriefs.RulesPath(_workingDirectory);
						Directory.CreateDirectory(Path.GetDirectoryName(rulesPath)!);
						File.AppendAllText(rulesPath, $"{Environment.NewLine}## {a.Reason.Trim()}{Environment.NewLine}{a.Content.Trim()}{Environment.NewLine}");
						break;
					case MaintenanceActionType.UpdateTrigger when CaseFile(a.SourceCaseId) is { } file:
						File.WriteAllText(file, TriggerLine.Replace(File.ReadAllText(file), "trigger: " + JsonSerializer.Serialize(a.Content), 1));
						foreach (var entry in index.Where(entry => IdOf(entry) == a.SourceCaseId))
							entry["trigger"] = JsonSerializer.SerializeToElement(a.Content);
						break;
					default:
						CoreDiagnostics.Log("EXPERIENCE_MAINTENANCE", $"Skipped {a.Type}: case '{a.SourceCaseId}{a.TargetCaseId}' not found");
						break;
				}
			}
			if (File.Exists(indexPath))
				FileHelper.AtomicWrite(indexPath, JsonSerializer.Serialize(index, JsonDefaults.Options));
		}
	}

	private static string? IdOf(Dictionary<string, JsonElement> entry) =>
		entry.TryGetValue("id", out var id) && id.ValueKind == JsonValueKind.String ? id.GetString() : null;

	/// <summary>The case-NNN-slug.md file of a case id, or null.</summary>
	private string? CaseFile(string caseId) {
		var casesDir = ExperienceBriefs.CasesDir(_workingDirectory);
		if (string.IsNullOrEmpty(caseId) || !Directory.Exists(casesDir)) return null;
		return Directory.EnumerateFiles(casesDir, caseId + "-*.md").FirstOrDefault();
	}

	private static readonly Regex TriggerLine = new(@"^trigger:[^\r\n]*", RegexOptions.Multiline);
}
