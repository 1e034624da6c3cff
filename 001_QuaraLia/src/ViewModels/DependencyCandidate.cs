namespace QuaraLia.ViewModels;

/// <summary>
/// One row of the Attach dependency dropdown: pure data carrying the text the
/// user sees — <see cref="Title"/> and <see cref="StatusLabel"/>.
/// </summary>
public sealed record DependencyCandidate(
    string Id,
    string Title,
    string StatusLabel,
    bool AlreadySelected);
