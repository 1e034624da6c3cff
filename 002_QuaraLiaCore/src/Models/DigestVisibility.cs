using System.Text.Json.Serialization;

namespace QuaraLia.Core.Models;

/// <summary>
/// Serialized through DigestVisibilityJsonConverter; OwnerOnly is the only member and therefore
/// also the default value.
/// </summary>
[JsonConverter(typeof(DigestVisibilityJsonConverter))]
public enum DigestVisibility
{
    OwnerOnly
}
