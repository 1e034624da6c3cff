namespace QuaraLia.Services;

/// <summary>The phase of a UI-thread non-pumping episode.</summary>
public enum NonPumpingPhase
{
    Declared,
    Interior,
    Recovered
}
