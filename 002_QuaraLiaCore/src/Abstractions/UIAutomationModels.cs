/*
 * Records describing top-level windows and UI elements, each with a screen position and size.
 */
namespace QuaraLia.Core.Abstractions;

public record WindowInfo(
    long Hwnd,
    string Title,
    string ProcessName,
    int X, int Y, int Width, int Height,
    bool IsMinimized
);

/// <summary>
/// Children form a tree of nested elements and may be null.
/// </summary>
public record ElementInfo(
    string? ControlType,
    string? Name,
    string? AutomationId,
    string? ClassName,
    string? Value,
    bool IsEnabled,
    bool IsOffscreen,
    int X, int Y, int Width, int Height,
    List<ElementInfo>? Children
);
