namespace QuaraLia.Services.Components;
/// <summary>
/// Wave 5 / Task 5.5: lifecycle of one local component (the agent engine).
/// Owner: ComponentUpdateService.
/// </summary>
public enum ComponentStatus { Unknown, NotInstalled, Checking, UpToDate, UpdateAvailable, Updating, Failed }
