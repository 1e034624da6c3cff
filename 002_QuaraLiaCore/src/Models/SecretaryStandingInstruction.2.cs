namespace QuaraLia.Core.Models;

using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// A single standing instruction for the secretary, together with its
/// lifecycle markers (last pass, last post, last outcome, activity marker
/// and the per-hour post rate counters).
/// </summary>
public class SecretaryStandingInstruction
{
	/// <summary>
	/// Written as "chatId" because the serializer context applies camel-case naming to every
	/// property here.
	/// </summary>
	public string ChatId { get; set; } = "";

	public string ProjectPath { get; set; } = "";

	public string InstructionText { get; set; } = "";

	/// <summary>
	/// When this field is missing from JSON, an instruction reads as enabled, and Paused likewise
	/// reads as false.
	/// </summary>
	public bool Enabled { get; set; } = true;

	public bool Paused { get; set; }

	/// <summary>
	/// When stored JSON omits this field, deserialization keeps the 15-minute initializer, since
	/// the class is built through its parameterless constructor.
	/// </summary>
	public int IntervalMinutes { get; set; } = 15;

	public DateTime CreatedAtUtc { get; set; }

	public DateTime UpdatedAtUtc { get; set; }

	public DateTime? LastPassAtUtc { get; set; }

	public DateTime? LastPostAtUtc { get; set; }

	public string? LastOutcome { get; set; }

	public long? LastActivityMarker { get; set; }

	/// <summary>
	/// Counts against the hour that PostsHourStartedAtUtc opened; the two are stored together.
	/// </summary>
	public int PostsThisHour { get; set; }

	public DateTime? PostsHourStartedAtUtc { get; set; }

	/// <summary>
	/// Preserves unknown fields that this model doesn't explicitly define.
	/// </summary>
	[JsonExtensionData()]
	public Dictionary<string, JsonElement>? Extra { get; set; }
}

/// <summary>
/// Wire response carrying a list of standing instructions.
/// </summary>
public class SecretaryInstructionListResponse
{
	public IReadOnlyList<SecretaryStandingInstruction> Instructions { get; init; }
}

public class SecretaryInstructionResponse
{
	public bool Set { get; init; }

	public SecretaryStandingInstruction? Instruction { get; init; }
}

/// <summary>
/// Source-generated serializer context for the standing instruction types.
/// </summary>
[JsonSourceGenerationOptions( GenerationMode = JsonSourceGenerationMode.Metadata, WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, AllowTrailingCommas = true, ReadCommentHandling = JsonCommentHandling.Skip )]
[JsonSerializable( typeof( Dictionary<string, SecretaryStandingInstruction> ) )]
[JsonSerializable( typeof( SecretaryStandingInstruction ) )]
[JsonSerializable( typeof( SecretaryInstructionResponse ) )]
[JsonSerializable( typeof( SecretaryInstructionListResponse ) )]
internal partial class SecretaryStandingInstructionJsonContext : JsonSerializerContext
{
}
