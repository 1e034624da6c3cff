namespace QuaraLia.Headless;

/// <summary>The volatile status of the mesh-client link, as reported by <see cref="ClientLinkController.Status"/>.</summary>
public sealed record ClientStatusSnapshot(
    bool Enabled,
    string? Url,
    string? ProfileId,
    string? LinkState,
    int MachineCount);
