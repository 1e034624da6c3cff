/*
 * A record holding one located UI element's properties, enabled state and screen bounds; two
 * instances with equal values compare equal.
 */
namespace QuaraLia.Core.Abstractions;

public record FoundElement(
    string ControlType,
    string Name,
    string AutomationId,
    string ClassName,
    string Value,
    bool IsEnabled,
    int X,
    int Y,
    int Width,
    int Height);
