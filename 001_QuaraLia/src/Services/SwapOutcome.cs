namespace QuaraLia.Services;

/// <summary>What a headless binary swap-and-restart did.</summary>
public enum SwapOutcome
{
    Applied,
    Deferred,
    Failed
}
