using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// Serialized through DigestItemKindJsonConverter instead of the default numeric form of
/// System.Text.Json; what renaming, reordering or adding members does to stored data depends on
/// that converter.
/// </summary>
[JsonConverter(typeof(DigestItemKindJsonConverter))]
public enum DigestItemKind
{
    Answer,
    HypothesisConfirmed,
    HypothesisRefuted,
    Constraint,
    Decision,
    OpenQuestion
}
