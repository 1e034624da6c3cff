namespace QuaraLia.Services.Components;
/// <summary>
/// Lifecycle of one local component (the agent engine).
/// Owner: ComponentUpdateService.
/// </summary>
public enum ComponentStatus { Unknown, NotInstalled, Checking, UpToDate, UpdateAvailable, Updating, Failed }
