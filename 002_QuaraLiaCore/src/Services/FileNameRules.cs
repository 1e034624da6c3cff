using QuaraLia.Core.Mesh;

namespace QuaraLia.Core.Services;

/// <summary>
/// Folder and file name rules applied on every platform, so a name made here can also be made on
/// Windows.
/// </summary>
internal static class FileNameRules
{
    private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars()
        .Concat("<>:\"/\\|?*")
        .Concat(Enumerable.Range(0, 32).Select(c => (char)c))
        .Distinct()
        .ToArray();

    /// <summary>True when the name holds a character Windows does not allow in a file name.</summary>
    public static bool ContainsInvalidChar(string name) => name.IndexOfAny(InvalidChars) >= 0;

    /// <summary>CON, PRN, AUX, NUL, COM1-9, LPT1-9, with or without an extension.</summary>
    public static bool IsReservedDeviceName(string name) => MeshExplorerService.IsReservedDeviceName(name);
}
