namespace QuaraLia;

/// <summary>Whether a machine answered the usage question.</summary>
public enum UsageState
{
    NotAsked,
    Answered,
    NoAnswer
}
