namespace QuaraLia.Core.Abstractions;

/// <summary>Parameters for launching the version picker.</summary>
public sealed record VersionPickerLaunchRequest(
	string ExePath,
	string InstalledVersion,
	string AppDir,
	string Reason);
