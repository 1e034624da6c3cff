namespace QuaraLia.Services;

/// <summary>A line of a line diff: in both texts, only in the new one, or only in the old one.</summary>
public enum DiffLineType
{
    Context,
    Added,
    Removed
}
