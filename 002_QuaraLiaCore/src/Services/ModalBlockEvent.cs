namespace QuaraLia.Core.Services;

/// <summary>
/// A modal-block report: its phase, when the main window was first seen disabled, how long it has
/// been, and whether the app had declared a modal dialog of its own at onset.
/// </summary>
public readonly record struct ModalBlockEvent(ModalBlockPhase Phase, DateTime DisabledSinceUtc, TimeSpan Duration, bool AppModalDeclared);
