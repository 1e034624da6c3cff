namespace QuaraLia.Core.Models;

/// <summary>
/// A count that may be locally known or genuinely unknown, so an unknown count is never
/// presented as a plausible zero.
/// </summary>
public readonly record struct CountFigure(bool IsKnown, int Value)
{
    /// <summary>
    /// The 0 is only a placeholder. Check IsKnown before reading Value.
    /// </summary>
    public static readonly CountFigure Unknown = new(false, 0);

    public static CountFigure Known(int value) => new(true, value);
}
