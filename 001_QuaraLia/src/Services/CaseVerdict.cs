namespace QuaraLia.Services;

/// <summary>Whether the analyzer decided to create an experience case or to skip it.</summary>
public enum CaseVerdict
{
    Skip,
    Create
}
