namespace QuaraLia.Core.Abstractions;

/// <summary>A top-level window as seen on the desktop.</summary>
public record WindowInfo(
	long Hwnd,
	string Title,
	string ProcessName,
	int X,
	int Y,
	int Width,
	int Height,
	bool IsMinimized);

/// <summary>A UI-automation element with its subtree.</summary>
public record ElementInfo(
	string ControlType,
	string Name,
	string AutomationId,
	string ClassName,
	string Value,
	bool IsEnabled,
	bool IsOffscreen,
	int X,
	int Y,
	int Width,
	int Height,
	List<ElementInfo> Children);

/// <summary>A single UI-automation element returned by a search.</summary>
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
