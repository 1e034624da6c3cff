/*
 * Holds one finding as a mutable record serialized with System.Text.Json: identity and source
 * range, then the debt text and confidence, followed by groups for closure, materialization,
 * precondition and delivery state. Each enum property is read and written through
 * TolerantEnumConverter, and unknown keys land in Extra.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

public record SecretaryFinding
{
    /// <summary>
    /// Non-nullable strings start as empty strings, so a newly constructed instance has no null in
    /// them until one is assigned.
    /// </summary>
    public string Id { get; set; } = "";
    public string ChatId { get; set; } = "";
    public long FromSeq { get; set; }
    public long ToSeq { get; set; }

    /// <summary>
    /// Every enum property here carries this same converter attribute, so a new enum property needs
    /// it too in order to be handled the same way.
    /// </summary>
    [JsonConverter(typeof(QuaraLia.Core.Infrastructure.TolerantEnumConverter<SecretaryDebtType>))]
    public SecretaryDebtType Type { get; set; }

    public string DebtText { get; set; } = "";
    public double Confidence { get; set; }

    public string DedupKey { get; set; } = "";

    public DateTime CreatedAt { get; set; }

    public DateTime ExpiresAt { get; set; }

    public bool IsArchived { get; set; }

    [JsonConverter(typeof(QuaraLia.Core.Infrastructure.TolerantEnumConverter<SecretaryFindingStatus>))]
    public SecretaryFindingStatus Status { get; set; }

    [JsonConverter(typeof(QuaraLia.Core.Infrastructure.TolerantEnumConverter<SecretaryClosureOutcome>))]
    public SecretaryClosureOutcome ClosureOutcome { get; set; }
    /// <summary>
    /// The four ClosureEvidence properties repeat the ChatId, FromSeq, ToSeq and Quote shape of
    /// SecretaryClosureEvidence, flattened into nullable fields.
    /// </summary>
    public string? ClosureReason { get; set; }
    public string? ClosureEvidenceChatId { get; set; }
    public long? ClosureEvidenceFromSeq { get; set; }
    public long? ClosureEvidenceToSeq { get; set; }
    public string? ClosureEvidenceQuote { get; set; }
    public DateTime? ClosedAt { get; set; }

    [JsonConverter(typeof(QuaraLia.Core.Infrastructure.TolerantEnumConverter<SecretaryMaterializedKind>))]
    public SecretaryMaterializedKind MaterializedKind { get; set; }
    public string? MaterializedItemId { get; set; }
    public DateTime? MaterializedAt { get; set; }

    [JsonConverter(typeof(QuaraLia.Core.Infrastructure.TolerantEnumConverter<SecretaryPreconditionKind>))]
    public SecretaryPreconditionKind PreconditionKind { get; set; }
    public string? PreconditionRef { get; set; }
    public bool PreconditionSatisfied { get; set; }
    public DateTime? DeliveredAt { get; set; }
    public string? DeliveryId { get; set; }

    public string? RetirementSignal { get; set; }

    // Preserves unknown JSON keys so we never silently drop fields
    // the model doesn't yet declare.
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }
}
