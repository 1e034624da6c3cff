namespace QuaraLia.Utils;

/// <summary>
/// The device names Windows reserves (CON, PRN, AUX, NUL, COM1-9, LPT1-9), which no file or
/// folder name may take, compared without regard to case.
/// </summary>
public static class WindowsReservedNames
{
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "CON", "PRN", "AUX", "NUL",
        "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
        "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9",
    };

    public static bool Contains(string? name) => name != null && Names.Contains(name);
}
