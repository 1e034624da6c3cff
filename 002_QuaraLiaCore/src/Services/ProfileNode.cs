namespace QuaraLia.Core.Services;

/// <summary>
/// A profile-switcher entry: machine id, display name and online state.
/// </summary>
public readonly record struct ProfileNode(string MachineId, string DisplayName, bool Online);
