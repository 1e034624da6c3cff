using QuaraLia.Core.Services;
using QuaraLia.Models;

namespace QuaraLia.Services;

/// <summary>
/// Result of a retroactive safety scan of a deploy script: whether it is
/// flagged, and the reasons why.
/// </summary>
public record RetroScanResult(bool Flagged, IReadOnlyList<string> Reasons);
