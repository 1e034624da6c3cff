namespace QuaraLia.Core.Models;

/// <summary>Kind of a registered project.</summary>
public enum ProjectType
{
    Code,
    Documents,
}
