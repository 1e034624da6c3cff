/*
 * Immutable value: a fixed flag plus optional machine id and name.
 */
namespace QuaraLia.Views;

public readonly record struct HostPickerLock(
    bool IsFixed,
    string? MachineId = null,
    string? MachineName = null);
