namespace QuaraLia.Core.Models;

using System.Text.Json.Serialization;
using QuaraLia.Core.Infrastructure;

/// <summary>
/// Et spenn seq som kald catch-up har hoppet over.
/// </summary>
public sealed record SecretarySkippedSpan
{
    /// <summary>Første seq i hoppet område.</summary>
    public long FromSeq { get; set; }

    /// <summary>Siste seq i hoppet område.</summary>
    public long ToSeq { get; set; }

    /// <summary>
    /// Typed årsak. Toleranse for ukjente verdier skjer i
    /// <see cref="QuaraLia.Core.Infrastructure.TolerantEnumConverter{T}"/>, ikke her.
    /// </summary>
    [JsonConverter(typeof(TolerantEnumConverter<SecretaryColdSpanReason>))]
    public SecretaryColdSpanReason Reason { get; set; }
}

/// <summary>
/// Tilstand for kald catch-up per rom.
/// </summary>
public sealed record SecretaryColdCatchUpEntry
{
    /// <summary>Rommet er fortsatt under catch-up og er ikke scannet ferdig.</summary>
    public bool InProgress { get; set; }

    public long TargetMaxSeq { get; set; }

    public long ExaminedToSeq { get; set; }

    /// <summary>
    /// Defaults to an empty list, so an entry that is constructed or deserialized without this
    /// field still has a non-null, empty set of skipped spans. A JSON null can still override it.
    /// </summary>
    public List<SecretarySkippedSpan> SkippedSpans { get; set; } = [];
}
