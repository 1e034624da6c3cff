namespace QuaraLia.Services;

/// <summary>
/// What the Secretary's no-body rule salvages from a system trigger, handed to the
/// composition root's SystemTriggerSalvage callback. No caller builds or reads one yet.
/// </summary>
public sealed class SystemTriggerSalvage
{
}
