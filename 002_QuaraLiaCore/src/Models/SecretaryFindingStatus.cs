namespace QuaraLia.Core.Models;

/// <summary>Whether a secretary finding is still open.</summary>
public enum SecretaryFindingStatus
{
    Open,
    Closed,
}
