namespace QuaraLia.Core.Services;

/// <summary>
/// Maps a Windows-style key chord ("ctrl+shift+t", "enter", "alt+f4") onto a System Events
/// command: <c>key code N</c> for named keys, <c>keystroke "c"</c> for a single character, each with
/// an explicit <c>using {… down}</c> modifier list.
/// </summary>
internal static class MacKeyChordMapper
{
    internal sealed record KeyChord(IReadOnlyList<string> Modifiers, string Key);

    private static readonly Dictionary<string, string> ModifierNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ctrl"] = "control down", ["control"] = "control down",
        ["shift"] = "shift down",
        ["alt"] = "option down", ["option"] = "option down",
        ["cmd"] = "command down", ["command"] = "command down", ["win"] = "command down", ["meta"] = "command down",
    };

    private static readonly Dictionary<string, int> KeyCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["enter"] = 36, ["return"] = 36, ["tab"] = 48, ["space"] = 49, ["backspace"] = 51, ["escape"] = 53, ["esc"] = 53,
        ["delete"] = 117, ["del"] = 117, ["home"] = 115, ["end"] = 119, ["pageup"] = 116, ["pagedown"] = 121,
        ["left"] = 123, ["right"] = 124, ["down"] = 125, ["up"] = 126,
        ["f1"] = 122, ["f2"] = 120, ["f3"] = 99, ["f4"] = 118, ["f5"] = 96, ["f6"] = 97,
        ["f7"] = 98, ["f8"] = 100, ["f9"] = 101, ["f10"] = 109, ["f11"] = 103, ["f12"] = 111,
    };

    /// <summary>Splits "mod+mod+key" (braces as in "{ENTER}" are dropped); the last part is the key.</summary>
    internal static KeyChord Parse(string keys)
    {
        var parts = (keys ?? "").Trim().Trim('{', '}').Split('+', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) throw new ArgumentException("No key given.", nameof(keys));
        var mods = new List<string>();
        foreach (var m in parts[..^1])
        {
            if (!ModifierNames.TryGetValue(m, out var name)) throw new ArgumentException($"Unknown modifier '{m}'.", nameof(keys));
            if (!mods.Contains(name)) mods.Add(name);
        }
        return new KeyChord(mods, parts[^1]);
    }

    internal static string BuildKeyCodeCommand(KeyChord chord)
    {
        string command;
        if (KeyCodes.TryGetValue(chord.Key, out var code)) command = $"key code {code}";
        else if (chord.Key.Length == 1) command = $"keystroke \"{(chord.Key == "\"" || chord.Key == "\\" ? "\\" + chord.Key : chord.Key.ToLowerInvariant())}\"";
        else throw new ArgumentException($"Unknown key '{chord.Key}'.");
        return chord.Modifiers.Count == 0 ? command : $"{command} using {{{string.Join(", ", chord.Modifiers)}}}";
    }
}
