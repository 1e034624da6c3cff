using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using QuaraLia.Core.Abstractions;
using QuaraLia.Core.Infrastructure;
using QuaraLia.Core.Services.ComputerUse;

namespace QuaraLia.Core.Services;

/// <summary>
/// Real macOS backend for <see cref="IScreenCaptureService"/> — parity with
/// <see cref="WindowsScreenCaptureService"/>.
///
/// Design: every operation builds a complete tool invocation (binary + argument array — NEVER a
/// shell string, so nothing is subject to shell interpretation) and delegates execution to an
/// <see cref="IMacProcessRunner"/>. That keeps the command construction unit-testable without
/// reaching for real TCC permissions.
///
/// Surface notes, decided up front rather than rediscovered per command:
/// <list type="bullet">
/// <item>Clipboard uses the system <c>pbcopy</c> / <c>pbpaste</c> plain-text
/// pasteboard commands. No NuGet package, no P/Invoke to AppKit.</item>
/// <item>Coordinates are normalised straight to Windows' top-left, origin-at-primary
/// convention, so callers see a single coordinate space.</item>
/// <item>The accessibility surface (<see cref="GetElementTree"/>, <see cref="FindElements"/>,
/// <see cref="FindAndClick"/>, <see cref="WaitForElement"/>) targets the same JSON shape the
/// Windows UIA service produces, backed by macOS' System Events accessibility API via the same
/// JavaScript-for-Automation host the rest of this service already uses, so
/// <c>AccessibilityTools</c> shapes identically on both platforms.</item>
/// <item>Simulated input goes through System Events (<c>keystroke</c>/<c>key code</c>)
/// and CoreGraphics mouse events.</item>
/// <item>OCR runs Apple's Vision framework via JXA +
/// <c>VNRecognizeTextRequest</c>, language hints via <c>recognitionLanguages</c> — no
/// Tesseract, no third-party NuGet package.</item>
/// </list>
/// Screen/virtual-screen metrics are read live via JXA + AppKit (no hardcoded main-display
/// geometry) so multi-monitor and Retina layouts report real values.
/// </summary>
public sealed class MacScreenCaptureService : IScreenCaptureService
{
    // --- Tool paths -----------------------------------------------------------
    internal const string Osascript = "osascript";
    internal const string Pbcopy = "pbcopy";
    internal const string Pbpaste = "pbpaste";
    internal const string Screencapture = "screencapture";

    private readonly IMacProcessRunner _runner;
    private readonly TimeSpan _timeout;

    // CoreGraphics window-list option bits (CGWindowListOption) — inlined rather than
    // opening AppKit via P/Invoke.
    private const int KCGWindowListOptionOnScreenOnly = 1 << 0;
    private const int KCGWindowListExcludeDesktopElements = 1 << 4;
    /// <summary>
    /// Bits 0 and 4 combine to 17: on-screen windows only, excluding desktop elements.
    /// </summary>
    private const int OnScreenWindowsOption = KCGWindowListOptionOnScreenOnly | KCGWindowListExcludeDesktopElements;
    /// <summary>
    /// Window id 0 means the listing is not relative to any particular window.
    /// </summary>
    private const int KCGNullWindowID = 0;

    // --- Filesystem paths ------------------------------------------------------

    internal const int DefaultJxaBudgetMs = 15_000;

    private static string ScreenshotDir
        => Path.Combine(AppPaths.LocalStateRoot, "Temp", "QuaraLia", "screenshots");

    /// <summary>Default command timeout: process launches are quick, so 30s is generous
    /// while still bounding a wedged one.</summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(30);

    public MacScreenCaptureService()
        : this(new DefaultMacProcessRunner())
    {
    }

    /// <param name="timeout">Override for tests only.</param>
    internal MacScreenCaptureService(IMacProcessRunner runner, TimeSpan? timeout = null)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        // The timeout applies to each process launch separately, not to a whole operation such as
        // a WaitForElement loop.
        _timeout = timeout ?? DefaultTimeout;
    }

    // --- Command construction (pure, unit-testable) ---------------------------

    /// <summary>A <c>osascript -e &lt;script&gt;</c> invocation — AppleScript (incl. System Events accessibility verbs).</summary>
    internal static string[] BuildAppleScriptArgs(string script)
        => ["-e", script];

    /// <summary>A <c>osascript -l JavaScript -e &lt;script&gt;</c> invocation — JXA (Vision OCR and the AX tree).</summary>
    internal static string[] BuildJxaArgs(string script)
        => ["-l", "JavaScript", "-e", script];

    /// <summary>Clipboard write via the system pasteboard CLI (text payload arrives via stdin).</summary>
    internal static string[] BuildPbcopyArgs() => [];

    /// <summary>Clipboard read via the system pasteboard CLI (text output on stdout).</summary>
    internal static string[] BuildPbpasteArgs() => [];

    /// <summary>
    /// <c>screencapture</c> invocation. <c>-x</c> mutes the mandatory shutter sound. With all four
    /// region components, <c>-R x,y,w,h</c> captures that region in screen coordinates;
    /// otherwise the whole main display is captured.
    /// </summary>
    internal static string[] BuildScreenCaptureArgs(string outputPath, int? x, int? y, int? width, int? height)
    {
        // -x comes first and the output path last. A partial region, such as x and y without
        // width, captures the whole main display. Values are formatted invariantly, giving for
        // example "10,20,300,200".
        var args = new List<string> { "-x" };
        if (x is not null && y is not null && width is not null && height is not null)
        {
            args.Add("-R");
            args.Add(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", x.Value, y.Value, width.Value, height.Value));
        }
        args.Add(outputPath);
        return args.ToArray();
    }

    /// <summary>
    /// <c>screencapture</c> invocation targeting a single window by its CoreGraphics window ID:
    /// <c>-x</c> mutes the shutter sound, <c>-o</c> drops the window shadow (keeps the frame
    /// visually tight), <c>-l &lt;windowId&gt;</c> captures exactly that window — no region
    /// math needed, so sub-region rectangles are never required for window-level captures.
    /// </summary>
    internal static string[] BuildWindowCaptureArgs(string outputPath, long windowId)
        => ["-x", "-o", "-l", windowId.ToString(CultureInfo.InvariantCulture), outputPath];

    /// <summary>
    /// A pasteboard read is plain text: trim the trailing newline the CLI tool writes. No JSON
    /// round-trip — <c>pbpaste</c> already emits exactly the bytes the clipboard holds.
    /// </summary>
    internal static string ParseSingleLine(string stdout) => stdout.Trim();

    // --- Accessibility (JXA + System Events) — mirrors the Windows UIA service's JSON shape ---

    /// <summary>
    /// JXA: enumerate visible windows and return a JSON array of
    /// <c>{id, title, owner, x, y, width, height, onscreen}</c> — mirrors the Windows UIA service's
    /// <c>ListWindows</c> info JSON.
    /// </summary>
    internal static string BuildListWindowsJxaScript()
        => "ObjC.import('CoreGraphics');\n"
            + $"var infos = ObjC.deepUnwrap($.CGWindowListCopyWindowInfo({OnScreenWindowsOption}, {KCGNullWindowID}));\n"
            + "var out = [];\n"
            + "if (infos) {\n"
            + "  for (var i = 0; i < infos.length; i++) {\n"
            + "    var w = infos[i] || {};\n"
            + "    var b = w.kCGWindowBounds || {};\n"
            + "    out.push({\n"
            + "      id: w.kCGWindowNumber || 0,\n"
            + "      title: w.kCGWindowName || '',\n"
            + "      owner: w.kCGWindowOwnerName || '',\n"
            + "      x: b.X || 0, y: b.Y || 0, width: b.Width || 0, height: b.Height || 0,\n"
            + "      onscreen: w.kCGWindowIsOnscreen === true,\n"
            + "      alpha: (w.kCGWindowAlpha === undefined ? 1 : w.kCGWindowAlpha)\n"
            + "    });\n"
            + "  }\n"
            + "}\n"
            + "JSON.stringify(out);";

    /// <summary>
    /// Every missing or wrongly typed field falls back to a default, so a sparse entry is kept
    /// rather than skipped.
    /// </summary>
    internal static List<WindowInfo> ParseWindowList(string json)
    {
        var results = new List<WindowInfo>();
        // Empty or whitespace output yields an empty list. Any other text that is not valid JSON
        // makes JsonDocument.Parse throw.
        if (string.IsNullOrWhiteSpace(json)) return results;

        using var doc = JsonDocument.Parse(json);
        // A non-array root also yields an empty list, and non-object entries are skipped one by
        // one.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return results;
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            if (el.ValueKind != JsonValueKind.Object) continue;
            // Ids and geometry may arrive as JSON doubles or numeric strings. Math.Round rounds
            // half to even, so a bound of 12.5 becomes 12 and 13.5 becomes 14.
            var id = (long)Math.Round(GetJsonNumber(el, "id", 0));
            var title = GetJsonString(el, "title") ?? string.Empty;
            var owner = GetJsonString(el, "owner") ?? string.Empty;
            var x = (int)Math.Round(GetJsonNumber(el, "x", 0));
            var y = (int)Math.Round(GetJsonNumber(el, "y", 0));
            var width = (int)Math.Round(GetJsonNumber(el, "width", 0));
            var height = (int)Math.Round(GetJsonNumber(el, "height", 0));
            var onScreen = GetJsonBool(el, "onscreen", defaultValue: true);
            var alpha = GetJsonNumber(el, "alpha", fallback: 1.0);
            // A missing or non-boolean "onscreen" counts as on-screen. A fully transparent window
            // (alpha 0) is reported offscreen even when CoreGraphics lists it as on-screen, and a
            // missing alpha defaults to 1, so alpha alone never hides it.
            var isOffscreen = !onScreen || alpha == 0;
            results.Add(new WindowInfo(id, title, owner, x, y, width, height, isOffscreen));
        }
        return results;
    }

    /// <summary>
    /// Accepts JSON numbers and invariant-culture numeric strings such as "1.5". Null, booleans,
    /// objects and unparsable strings fall back to the caller's default.
    /// </summary>
    private static double GetJsonNumber(JsonElement obj, string name, double fallback)
    {
        if (!obj.TryGetProperty(name, out var element)) return fallback;
        return element.ValueKind switch
        {
            JsonValueKind.Number => element.GetDouble(),
            JsonValueKind.String when double.TryParse(element.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) => d,
            _ => fallback,
        };
    }

    private static string? GetJsonString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
            ? element.GetString()
            : null;

    /// <summary>
    /// Only JSON true and false are honoured; a string "true" or a number falls back to the
    /// default.
    /// </summary>
    private static bool GetJsonBool(JsonElement obj, string name, bool defaultValue)
    {
        if (!obj.TryGetProperty(name, out var element)) return defaultValue;
        return element.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => defaultValue,
        };
    }

    // --- Screen metrics (JXA + AppKit, live) ---

    /// <summary>
    /// JXA: query live macOS display geometry. <c>mainWidth</c>/<c>mainHeight</c> are the main
    /// display's point size; <c>virtual*</c> is the union bounds of every connected display in
    /// top-left–y-down CG coordinates; <c>scale</c> is the main display's Retina factor (pixel
    /// width ÷ point width, 1.0 when not Retina).
    /// </summary>
    internal static string BuildScreenInfoJxaScript()
        => "ObjC.import('AppKit');\n"
            + "ObjC.import('CoreGraphics');\n"
            + "var mainId = $.CGMainDisplayID();\n"
            + "var mb = $.CGDisplayBounds(mainId);\n"
            + "var mainWidth = mb.size.width, mainHeight = mb.size.height;\n"
            + "var minX = mb.origin.x, minY = mb.origin.y, maxX = mb.origin.x + mb.size.width, maxY = mb.origin.y + mb.size.height;\n"
            + "var screens = $.NSScreen.screens;\n"
            + "var count = screens ? screens.count : 0;\n"
            + "for (var i = 0; i < count; i++) {\n"
            + "  try {\n"
            + "    var scr = screens.objectAtIndex(i);\n"
            + "    var did = scr.deviceDescription.objectForKey('NSScreenNumber').unsignedIntValue;\n"
            + "    var b = $.CGDisplayBounds(did);\n"
            + "    var x0 = b.origin.x, y0 = b.origin.y, x1 = b.origin.x + b.size.width, y1 = b.origin.y + b.size.height;\n"
            + "    if (x0 < minX) minX = x0;\n"
            + "    if (y0 < minY) minY = y0;\n"
            + "    if (x1 > maxX) maxX = x1;\n"
            + "    if (y1 > maxY) maxY = y1;\n"
            + "  } catch (e) {}\n"
            + "}\n"
            + "var scale = mainWidth > 0 ? ($.CGDisplayPixelsWide(mainId) / mainWidth) : 1;\n"
            + "JSON.stringify({\n"
            + "  mainWidth: mainWidth, mainHeight: mainHeight,\n"
            + "  virtualX: minX, virtualY: minY, virtualWidth: maxX - minX, virtualHeight: maxY - minY,\n"
            + "  scale: scale\n"
            + "});";

    /// <summary>Bundles the result of <see cref="BuildScreenInfoJxaScript"/> for one live read.</summary>
    internal readonly record struct MacScreenMetrics(
        int MainWidth,
        int MainHeight,
        int VirtualX,
        int VirtualY,
        int VirtualWidth,
        int VirtualHeight,
        double Scale);

    /// <summary>
    /// Unlike ParseWindowList, this throws on empty or malformed output. Missing fields become 0,
    /// and a missing scale becomes 1.0.
    /// </summary>
    internal static MacScreenMetrics ParseScreenInfo(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        return new MacScreenMetrics(
            MainWidth: (int)Math.Round(GetJsonNumber(root, "mainWidth", 0)),
            MainHeight: (int)Math.Round(GetJsonNumber(root, "mainHeight", 0)),
            VirtualX: (int)Math.Round(GetJsonNumber(root, "virtualX", 0)),
            VirtualY: (int)Math.Round(GetJsonNumber(root, "virtualY", 0)),
            VirtualWidth: (int)Math.Round(GetJsonNumber(root, "virtualWidth", 0)),
            VirtualHeight: (int)Math.Round(GetJsonNumber(root, "virtualHeight", 0)),
            Scale: GetJsonNumber(root, "scale", fallback: 1.0));
    }
    /// <summary>Escapes text embedded as an AppleScript or JXA string literal (backslash + double quote).</summary>
    internal static string EscapeAppleScriptString(string s)
        => s.Replace("\\", "\\\\", StringComparison.Ordinal).Replace("\"", "\\\"", StringComparison.Ordinal);

    /// <summary>
    /// Escapes text for a System Events <c>keystroke</c>: the string-literal escapes plus the
    /// whitespace forms — a literal newline/return/tab inside the quoted keystroke string doesn't
    /// type the character, it keeps the parser in "inside-string" mode and swallows the rest of the
    /// script.
    /// </summary>
    internal static string EscapeAppleScriptKeystrokeText(string s)
        => EscapeAppleScriptString(s)
            .Replace("\r", "\\r", StringComparison.Ordinal)
            .Replace("\n", "\\n", StringComparison.Ordinal)
            .Replace("\t", "\\t", StringComparison.Ordinal);

    /// <summary>AppleScript that writes the clipboard's PNG data to <paramref name="outputPath"/> — returns the marker <c>NONE</c> an empty/non-image clipboard leaves, <c>OK</c> otherwise.</summary>
    internal static string BuildClipboardImageToFileScript(string outputPath)
    {
        // Only backslash and double quote are escaped, backslash first so the added escapes are
        // not doubled: a"b\c becomes a\"b\\c. The script truncates the file with set eof 0 before
        // writing, so an existing longer file keeps no stale tail.
        var escaped = EscapeAppleScriptString(outputPath);
        return "set theData to missing value\n"
            + "try\n"
            + "\tset theData to (the clipboard as «class PNGf»)\n"
            + "end try\n"
            + "if theData is missing value then return \"NONE\"\n"
            + $"set theFile to (open for access (POSIX file \"{escaped}\") with write permission)\n"
            + "set eof theFile to 0\n"
            + "write theData to theFile\n"
            + "close access theFile\n"
            + "return \"OK\"";
    }

    /// <summary>AppleScript that reads the PNG file at <paramref name="pngPath"/> and places it on the clipboard.</summary>
    internal static string BuildSetClipboardImageFromFileScript(string pngPath)
        => $"set the clipboard to (read (POSIX file \"{EscapeAppleScriptString(pngPath)}\") as «class PNGf»)";

    /// <summary>Reads the file URLs on <c>NSPasteboard.generalPasteboard</c> and writes their paths joined by newlines.</summary>
    internal static string BuildGetFilesJxaScript()
        => "ObjC.import('AppKit');\n"
            + "var pb = $.NSPasteboard.generalPasteboard;\n"
            + "var urls = pb.readObjectsForClassesOptions([$.NSURL], $());\n"
            + "var out = [];\n"
            + "if (urls && urls.js) {\n"
            + "  for (var i = 0; i < urls.js.length; i++) {\n"
            + "    var u = urls.js[i];\n"
            + "    if (u.isFileURL) out.push(ObjC.unwrap(u.path));\n"
            + "  }\n"
            + "}\n"
            + "out.join('\\n');";

    /// <summary>Embeds the paths as a JSON array literal in the script body and writes them to the pasteboard as file URLs.</summary>
    internal static string BuildSetFilesJxaScript(string[] paths)
    {
        var json = JsonSerializer.Serialize(paths);
        return "ObjC.import('AppKit');\n" +
               $"var paths = {json};\n" +
               "var pb = $.NSPasteboard.generalPasteboard;\n" +
               "pb.clearContents;\n" +
               "var urls = [];\n" +
               "for (var i = 0; i < paths.length; i++) { urls.push($.NSURL.fileURLWithPath(paths[i])); }\n" +
               "pb.writeObjects(urls);";
    }

    /// <summary>
    /// Parses the host's comma-joined type list and derives the has-text / has-image /
    /// has-file-list flags — exactly the <c>{hasText, hasImage, hasFileList, formats}</c> shape
    /// the Windows clipboard service returns. macOS speaks UTIs and generic type strings rather
    /// than fixed numeric format identifiers, so recognition is by substring rather than by one
    /// specific identifier, reflecting how the host actually describes the pasteboard.
    /// </summary>
    internal static (bool hasText, bool hasImage, bool hasFileList, string[] formats) ParseClipboardInfo(string stdout)
    {
        // The type list alternates names and byte sizes, so every all-digit token is taken as a
        // size and dropped. Example: "public.png, 4096, string, 12" gives formats ["public.png",
        // "string"], with hasImage and hasText both true. A type name made only of digits would be
        // dropped as well.
        var types = stdout.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(t => !IsAllDigits(t))
            .ToArray();
        var hasText = types.Any(IsTextType);
        var hasImage = types.Any(IsImageType);
        var hasFileList = types.Any(IsFileUrlType);
        return (hasText, hasImage, hasFileList, types);
    }

    private static bool IsAllDigits(string s) => s.Length > 0 && s.All(char.IsAsciiDigit);

    /// <summary>
    /// Any type containing "text", "utf8" or "ut16" anywhere counts as text, while "string" must
    /// match the whole token.
    /// </summary>
    private static bool IsTextType(string t)
        => t.Contains("utf8", StringComparison.OrdinalIgnoreCase)
           || t.Contains("ut16", StringComparison.OrdinalIgnoreCase)
           || t.Contains("text", StringComparison.OrdinalIgnoreCase)
           || t.Equals("string", StringComparison.OrdinalIgnoreCase);

    private static bool IsImageType(string t)
        => t.Contains("PNGf", StringComparison.OrdinalIgnoreCase)
           || t.Contains("TIFF", StringComparison.OrdinalIgnoreCase)
           || t.Contains("public.png", StringComparison.OrdinalIgnoreCase)
           || t.Contains("public.tiff", StringComparison.OrdinalIgnoreCase);

    private static bool IsFileUrlType(string t)
        => t.Contains("furl", StringComparison.OrdinalIgnoreCase)
           || t.Contains("file-url", StringComparison.OrdinalIgnoreCase);

    /// <summary>Trims, drops empty lines, and returns null when no files are present (mirrors the Windows service).</summary>
    internal static string[]? ParseFileList(string stdout)
    {
        // CRLF is normalised first so no path keeps a trailing \r. Trimming then drops
        // whitespace-only lines.
        var lines = stdout.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0)
            .ToArray();
        // Null rather than an empty array means no files, matching GetClipboardFiles' nullable
        // result.
        return lines.Length == 0 ? null : lines;
    }

    /// <summary>
    /// <c>RunAppleScriptAsync(BuildClipboardImageToFileScript(path))</c> returns the literal
    /// marker <c>OK</c> on success and <c>NONE</c> when the pasteboard holds no image — the
    /// Windows service returns <c>null</c> in the latter case, and this mirrors that.
    /// </summary>
    internal static string? ParseClipboardImageResult(string trimmedStdout, string path)
        => string.Equals(trimmedStdout, "OK", StringComparison.Ordinal) ? path : null;

    /// <summary>
    /// <c>pbpaste</c> writes plain text straight to stdout and exits 0 even for an empty
    /// clipboard. The Windows service returns <c>null</c> rather than <c>""</c> when the
    /// clipboard yielded no text — this mirrors that: null-or-empty both become <c>null</c>.
    /// </summary>
    internal static string? ParseClipboardText(string stdout)
        => string.IsNullOrEmpty(stdout) ? null : stdout;

    /// <summary>AppleScript literal that types text via System Events (Accessibility permission required).</summary>
    internal static string BuildTypeTextScript(string text)
        => $"tell application \"System Events\" to keystroke \"{EscapeAppleScriptKeystrokeText(text)}\"";

    /// <summary>AppleScript literal that sends one key chord via System Events key code (modifiers mapped explicitly).</summary>
    internal static string BuildSendKeysScript(string keys)
        => $"tell application \"System Events\" to {MacKeyChordMapper.BuildKeyCodeCommand(MacKeyChordMapper.Parse(keys))}";

    /// <summary>Maps a Windows-style button name to (down, up, cgButton) for a CoreGraphics mouse event.</summary>
    private static (int down, int up, int cgButton) MouseButtonCodes(string? button) =>
        button?.Trim().ToLowerInvariant() switch
        {
            "right" => (3, 4, 1),
            "middle" => (25, 26, 2),
            _ => (1, 2, 0),
        };

    /// <summary>
    /// JXA that posts a single down+up mouse-event pair at the global point. CoreGraphics uses a
    /// global display coordinate space with origin at the MAIN DISPLAY's top-left — the same basis
    /// as the virtual-screen coordinates agents pass in via <c>GetVirtualScreenX/Y</c> — so no
    /// flipping is involved here.
    /// </summary>
    internal static string BuildClickScript(int x, int y, string button = "left")
    {
        // Event tap 0 posts at the HID level, and down is always posted before up at the same
        // point.
        var (down, up, cgButton) = MouseButtonCodes(button);
        return "ObjC.import('CoreGraphics');\n"
            + $"var pt = $.CGPointMake({x}, {y});\n"
            + $"var down = $.CGEventCreateMouseEvent($(), {down}, pt, {cgButton});\n"
            + $"var up = $.CGEventCreateMouseEvent($(), {up}, pt, {cgButton});\n"
            + "$.CGEventPost(0, down);\n"
            + "$.CGEventPost(0, up);";
    }

    /// <summary>
    /// Two down/up pairs with click-state 1 then 2 — the standard Core Graphics recipe for a true
    /// double-click. A single down+down+up+up sequence does NOT register as a double-click in most
    /// apps, even when the caller requested one.
    /// </summary>
    internal static string BuildDoubleClickScript(int x, int y)
        => "ObjC.import('CoreGraphics');\n"
            + $"var pt = $.CGPointMake({x}, {y});\n"
            + "var down = $.CGEventCreateMouseEvent($(), 1, pt, 0);\n"
            + "var up = $.CGEventCreateMouseEvent($(), 2, pt, 0);\n"
            + "$.CGEventSetIntegerValueField(down, 1, 1);\n"
            + "$.CGEventSetIntegerValueField(up, 1, 1);\n"
            + "$.CGEventPost(0, down);\n"
            + "$.CGEventPost(0, up);\n"
            + "$.CGEventSetIntegerValueField(down, 1, 2);\n"
            + "$.CGEventSetIntegerValueField(up, 1, 2);\n"
            + "$.CGEventPost(0, down);\n"
            + "$.CGEventPost(0, up);";

    /// <summary>
    /// Mouse-moved event (type 5) at the global point. No warp needed: a motion event alone
    /// updates the hardware cursor position, which is what drag-preview/hover callers want.
    /// </summary>
    internal static string BuildMoveToScript(int x, int y)
        => "ObjC.import('CoreGraphics');\n"
            + $"var e = $.CGEventCreateMouseEvent($(), 5, $.CGPointMake({x}, {y}), 0);\n"
            + "$.CGEventPost(0, e);";

    /// <summary>
    /// Scroll event. Warps the cursor to (x, y) first so the wheel lands on the intended window,
    /// then posts a wheel-1 (vertical) scroll event. Sign convention matches Windows
    /// <c>mouse_event(MOUSEEVENTF_WHEEL, ...)</c>: a POSITIVE delta scrolls UP (content moves
    /// down), a negative delta scrolls DOWN.
    /// </summary>
    internal static string BuildScrollScript(int x, int y, int delta)
        => "ObjC.import('CoreGraphics');\n"
            + $"$.CGWarpMouseCursorPosition($.CGPointMake({x}, {y}));\n"
            + $"var e = $.CGEventCreateScrollWheelEvent($(), 1, 1, {delta});\n"
            + "$.CGEventPost(0, e);";

    /// <summary>JXA that reads the cursor in AppKit global coordinates along with the main screen's height.</summary>
    internal static string BuildGetCursorScript()
        => "ObjC.import('AppKit');\n"
            + "var loc = $.NSEvent.mouseLocation;\n"   // bottom-left origin, global
            + "var h = $.NSScreen.mainScreen.frame.size.height;\n"
            + "loc.x + ' ' + loc.y + ' ' + h;";

    /// <summary>Flips AppKit's bottom-left global origin to CG's top-left global origin using the main screen's height.</summary>
    internal static (int x, int y) ParseCursorPosition(string stdout)
    {
        // Space, comma or tab separate the values. Fewer than three tokens throws FormatException,
        // and a non-numeric token makes double.Parse throw.
        var parts = stdout.Trim().Split([' ', ',', '\t'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 3)
            throw new FormatException($"Expected 'x y height' from the cursor JXA but got: '{stdout}'.");
        var ax = double.Parse(parts[0], CultureInfo.InvariantCulture);
        var ay = double.Parse(parts[1], CultureInfo.InvariantCulture);
        var mainHeight = double.Parse(parts[2], CultureInfo.InvariantCulture);
        // AppKit's y grows upward from the bottom of the main screen. Example: AppKit y 100 on a
        // 900-point-tall main screen becomes y 800, while x is only rounded.
        return ((int)Math.Round(ax), (int)Math.Round(mainHeight - ay));
    }
    // --- Accessibility JXA (GetElementTree) ------------------------------------------------------

    /// <summary>
    /// Builds the accessibility tree as JXA. Two producers feed one output shape mirroring the
    /// Windows UIA service's JSON: a point hit-test is expanded through the raw AX API
    /// (title/size/description/enabled — disabled elements included), a window or the whole
    /// desktop through System Events (names / roles / AXPress). Bounded by an explicit time
    /// budget, a depth limit and at most 50 children per node; any cut is reported as
    /// <c>truncated</c> with its first <c>reason</c>.
    /// </summary>
    internal static string BuildElementTreeJxaScript(long? windowId, int? x, int? y, int maxDepth, int budgetMs = DefaultJxaBudgetMs)
    {
        // A point hit-test wins over windowId when both are supplied. x and y must both be
        // present, otherwise the window or desktop branch is used.
        var byPosition = x is not null && y is not null;
        var sb = new StringBuilder();
        // The preamble defines MAXDEPTH, the DEADLINE budget and both walkers. A node at depth
        // MAXDEPTH is emitted without children, and it marks 'depth' only when it actually has
        // children. Once the deadline passes, every further node returns null and is dropped, and
        // 'time' is marked. Only the first reason recorded reaches the output.
        sb.Append(JxaTreePreamble(maxDepth, budgetMs));
        sb.Append("var rootNode = null;\n");
        if (byPosition)
        {
            sb.Append("try {\n");
            sb.Append("  var sys = $.AXUIElementCreateSystemWide();\n");
            sb.Append("  var atOut = Ref();\n");
            // AXUIElementCopyElementAtPosition returns 0 on success. Any other result, or an error
            // thrown by the bridge, leaves rootNode null.
            sb.Append($"  if ($.AXUIElementCopyElementAtPosition(sys, {x!.Value}, {y!.Value}, atOut) === 0) rootNode = nodeAX(atOut[0], 0);\n");
            sb.Append("} catch (e) {}\n");
        }
        else if (windowId is not (null or 0))
        {
            // ownerPid searches all windows (option 0), not just on-screen ones, and returns 0 for
            // an unknown number. A 0 pid leaves rootNode null, so the result carries a null root
            // rather than an error.
            sb.Append($"var pid = ownerPid({windowId.Value.ToString(CultureInfo.InvariantCulture)});\n");
            sb.Append("if (pid) { try { var ps = SE.processes.whose({ unixId: pid }); if (ps.length > 0) rootNode = nodeSE(ps[0], 0); } catch (e) {} }\n");
        }
        else
        {
            // Whole desktop: synthesize an Application-role root over the first 50 processes,
            // each walked from depth 1.
            sb.Append("rootNode = { role: 'AXApplication', subrole: null, name: 'Desktop', description: null, value: null, enabled: true, position: [0,0], size: [0,0], press: false };\n");
            sb.Append("try {\n");
            // The desktop root covers at most 50 processes, marking 'count' when more exist. It
            // stops early once the time budget runs out.
            sb.Append("  var ap = SE.processes; var lim = ap.length; if (lim > 50) { mark('count'); lim = 50; }\n");
            sb.Append("  var kids = [];\n");
            sb.Append("  for (var i = 0; i < lim; i++) { if (timeUp()) break; var kn = nodeSE(ap[i], 1); if (kn) kids.push(kn); }\n");
            sb.Append("  if (kids.length) rootNode.children = kids;\n");
            sb.Append("} catch (e) {}\n");
        }
        // The JSON always carries all three keys, and root is null when nothing could be read.
        sb.Append("JSON.stringify({ truncated: truncated, reason: reason, root: rootNode });");
        return sb.ToString();
    }

    /// <summary>
    /// Shared JXA preamble: budget + truncation helpers, value coercion that
    /// never yields "undefined"/"null" strings, and the two tree walkers.
    /// </summary>
    private static string JxaTreePreamble(int maxDepth, int budgetMs)
        => "ObjC.import('CoreGraphics');\n"
            + "ObjC.import('ApplicationServices');\n"
            + "var SE = Application('System Events');\n"
            + $"var MAXDEPTH = {maxDepth.ToString(CultureInfo.InvariantCulture)};\n"
            + $"var DEADLINE = Date.now() + {budgetMs.ToString(CultureInfo.InvariantCulture)};\n"
            + "var truncated = false, reason = null;\n"
            + "function mark(r) { truncated = true; if (reason === null) reason = r; }\n"
            + "function timeUp() { if (Date.now() > DEADLINE) { mark('time'); return true; } return false; }\n"
            + "function strval(v) { if (v === null || v === undefined) return null; try { return '' + v; } catch (e) { return null; } }\n"
            + "function pair(v) { try { return [v[0] || 0, v[1] || 0]; } catch (e) { return [0, 0]; } }\n"
            + "function sget(el, fn) { try { var v = el[fn](); return (v === undefined) ? null : v; } catch (e) { return null; } }\n"
            + "function spress(el) { try { var a = el.actions(); for (var i = 0; i < a.length; i++) { try { if (a[i].name() === 'AXPress') return true; } catch (e) {} } } catch (e) {} return false; }\n"
            + "function nodeSE(el, depth) {\n"
            + "  if (timeUp()) return null;\n"
            + "  var pos = pair(sget(el, 'position')), sz = pair(sget(el, 'size'));\n"
            + "  var n = { role: sget(el, 'role'), subrole: sget(el, 'subrole'), name: sget(el, 'name'), description: sget(el, 'description'), value: strval(sget(el, 'value')), enabled: sget(el, 'enabled') !== false, position: pos, size: sz, press: spress(el) };\n"
            + "  if (depth < MAXDEPTH) {\n"
            + "    try { var ch = el.uiElements(); var lim = ch.length; if (lim > 50) { mark('count'); lim = 50; } var kids = []; for (var i = 0; i < lim; i++) { if (timeUp()) break; var kn = nodeSE(ch[i], depth + 1); if (kn) kids.push(kn); } if (kids.length) n.children = kids; } catch (e) {}\n"
            + "  } else { try { var c2 = el.uiElements(); if (c2 && c2.length > 0) mark('depth'); } catch (e) {} }\n"
            + "  return n;\n"
            + "}\n"
            + "function axStr(el, attr) { try { var out = Ref(); if ($.AXUIElementCopyAttributeValue(el, attr, out) !== 0) return null; var v = ObjC.unwrap(out[0]); return (v === undefined) ? null : v; } catch (e) { return null; } }\n"
            + "function axPress(el) { try { var out = Ref(); if ($.AXUIElementCopyActionNames(el, out) !== 0) return false; var arr = ObjC.unwrap(out[0]) || []; for (var i = 0; i < arr.length; i++) { if (arr[i] === 'AXPress') return true; } } catch (e) {} return false; }\n"
            + "function axFrame(el) { var fr = [0, 0, 0, 0]; try { var po = Ref(); if ($.AXUIElementCopyAttributeValue(el, 'AXPosition', po) === 0) { var p = $.CGPointMake(0, 0); $.AXValueGetValue(po[0], 1, p); fr[0] = p.x; fr[1] = p.y; } var so = Ref(); if ($.AXUIElementCopyAttributeValue(el, 'AXSize', so) === 0) { var s = $.CGSizeMake(0, 0); $.AXValueGetValue(so[0], 2, s); fr[2] = s.width; fr[3] = s.height; } } catch (e) {} return fr; }\n"
            + "function nodeAX(el, depth) {\n"
            + "  if (timeUp()) return null;\n"
            + "  var fr = axFrame(el);\n"
            + "  var n = { role: axStr(el, 'AXRole'), subrole: axStr(el, 'AXSubrole'), name: axStr(el, 'AXTitle'), description: axStr(el, 'AXDescription'), value: strval(axStr(el, 'AXValue')), enabled: axStr(el, 'AXEnabled') !== false, position: [fr[0], fr[1]], size: [fr[2], fr[3]], press: axPress(el) };\n"
            + "  if (depth < MAXDEPTH) {\n"
            + "    try { var out = Ref(); if ($.AXUIElementCopyAttributeValue(el, 'AXChildren', out) === 0) { var ch = ObjC.unwrap(out[0]) || []; var lim = ch.length; if (lim > 50) { mark('count'); lim = 50; } var kids = []; for (var i = 0; i < lim; i++) { if (timeUp()) break; var kn = nodeAX(ch[i], depth + 1); if (kn) kids.push(kn); } if (kids.length) n.children = kids; } } catch (e) {}\n"
            + "  } else { try { var o2 = Ref(); if ($.AXUIElementCopyAttributeValue(el, 'AXChildren', o2) === 0) { var c2 = ObjC.unwrap(o2[0]) || []; if (c2.length > 0) mark('depth'); } } catch (e) {} }\n"
            + "  return n;\n"
            + "}\n"
            + "function ownerPid(wid) { try { var infos = ObjC.deepUnwrap($.CGWindowListCopyWindowInfo(0, 0)); if (infos) { for (var i = 0; i < infos.length; i++) { if ((infos[i].kCGWindowNumber || -1) === wid) return infos[i].kCGWindowOwnerPID || 0; } } } catch (e) {} return 0; }\n";

    // --- Accessibility press (FindAndClick) --------------------------------------------------------

    internal static string BuildAxPressScript(string axRole, string? name, int x, int y)
        => "var SE = Application('System Events');\n"
            + $"var ROLE = {JsonSerializer.Serialize(axRole)};\n"
            + $"var NAME = {JsonSerializer.Serialize(name)};\n"
            + $"var X = {x.ToString(CultureInfo.InvariantCulture)}, Y = {y.ToString(CultureInfo.InvariantCulture)}, TOL = 6;\n"
            + "var found = false;\n"
            + "function pair(v) { try { return [v[0] || 0, v[1] || 0]; } catch (e) { return [0, 0]; } }\n"
            + "function press(el) { try { el.actions.byName('AXPress').perform(); return true; } catch (e) { return false; } }\n"
            + "function walk(el, depth) {\n"
            + "  if (found || depth > 12) return;\n"
            + "  var r = null, n = null, p = [0, 0];\n"
            + "  try { r = el.role(); } catch (e) {}\n"
            + "  try { n = el.name(); } catch (e) {}\n"
            + "  try { p = pair(el.position()); } catch (e) {}\n"
            + "  if (r === ROLE && (NAME === null || n === NAME) && Math.abs(p[0] - X) <= TOL && Math.abs(p[1] - Y) <= TOL) { if (press(el)) { found = true; return; } }\n"
            + "  try { var ch = el.uiElements(); var lim = ch.length; if (lim > 200) lim = 200; for (var i = 0; i < lim && !found; i++) { walk(ch[i], depth + 1); } } catch (e) {}\n"
            + "}\n"
            + "try { var ps = SE.processes; for (var i = 0; i < ps.length && !found; i++) { walk(ps[i], 0); } } catch (e) {}\n"
            + "found ? 'OK' : 'MISS';";

    /// <summary>
    /// Only non-null criteria appear, and an empty string still shows, as name="".
    /// </summary>
    private static string FormatSearchCriteria(string? name, string? automationId, string? controlType, string? className)
    {
        var parts = new List<string>();
        if (name is not null) parts.Add($"name=\"{name}\"");
        if (automationId is not null) parts.Add($"automationId=\"{automationId}\"");
        if (controlType is not null) parts.Add($"type={controlType}");
        if (className is not null) parts.Add($"class=\"{className}\"");
        return string.Join(", ", parts);
    }

    // --- Runner plumbing (execution boundary) ---

    /// <summary>Runs a tool via the host, throwing on non-zero exit so failures look like ordinary .NET exceptions to callers.</summary>
    internal async Task<string> RunToolAsync(string fileName, IReadOnlyList<string> arguments, string? stdinUtf8, CancellationToken ct)
    {
        var result = await _runner.RunAsync(fileName, arguments, stdinUtf8, _timeout, ct).ConfigureAwait(false);
        if (result.TimedOut)
        {
            // A timeout is reported before the exit code is examined, since the process was killed
            // rather than exiting on its own.
            throw new TimeoutException($"'{fileName}' did not complete within {_timeout.TotalSeconds:0}s on macOS and was killed.");
        }
        if (result.ExitCode != 0)
        {
            // A non-zero exit goes to the permission guard first, so an Accessibility denial can
            // surface as its own error ahead of the generic MacToolException.
            MacPermissionGuard.ThrowIfAccessibilityDenied(result);
            throw new MacToolException(fileName, result.ExitCode, $"'{fileName}' exited with code {result.ExitCode}: {result.Stderr.Trim()}");
        }
        return result.Stdout;
    }

    /// <summary>Runs an AppleScript snippet and returns its trimmed stdout line.</summary>
    internal async Task<string> RunAppleScriptAsync(string script, CancellationToken ct = default)
        => ParseSingleLine(await RunToolAsync(Osascript, BuildAppleScriptArgs(script), stdinUtf8: null, ct).ConfigureAwait(false));

    /// <summary>Runs a JXA (JavaScript for Automation) script and returns its trimmed stdout line.</summary>
    internal async Task<string> RunJxaAsync(string script, CancellationToken ct = default)
        => ParseSingleLine(await RunToolAsync(Osascript, BuildJxaArgs(script), stdinUtf8: null, ct).ConfigureAwait(false));

    /// <summary>Writes text to the system pasteboard via <c>pbcopy</c>.</summary>
    internal Task WritePasteboardTextAsync(string text, CancellationToken ct = default)
        => RunToolAsync(Pbcopy, BuildPbcopyArgs(), stdinUtf8: text, ct);

    /// <summary>Reads text from the system pasteboard via <c>pbpaste</c>.</summary>
    internal Task<string> ReadPasteboardTextAsync(CancellationToken ct = default)
        => RunToolAsync(Pbpaste, BuildPbpasteArgs(), stdinUtf8: null, ct);

    /// <summary>
    /// Runs <c>screencapture</c> and lets <see cref="MacPermissionGuard"/> turn a missing Screen
    /// Recording grant into a permission error, judged from the exit code, whether a file was
    /// written and its size. <paramref name="wholeScreen"/> marks a full-display capture for that
    /// check. Other failures, and a missing or empty output file, raise <see cref="MacToolException"/>.
    /// </summary>
    internal async Task<string> RunScreencaptureAsync(
        string outputPath, IReadOnlyList<string> args, bool wholeScreen, CancellationToken ct = default)
    {
        var result = await _runner.RunAsync(Screencapture, args, stdinUtf8: null, _timeout, ct).ConfigureAwait(false);
        if (result.TimedOut)
        {
            throw new TimeoutException($"'{Screencapture}' did not complete within {_timeout.TotalSeconds:0}s on macOS and was killed.");
        }

        // The file check comes before the exit-code check because the permission guard judges a
        // missing Screen Recording grant partly from whether a file was written and how large it
        // is. Moving the guard after the exit-code throw would turn permission failures into
        // generic tool errors.
        var wroteFile = File.Exists(outputPath);
        var fileSize = wroteFile ? SafeFileLength(outputPath) : 0L;
        MacPermissionGuard.ThrowIfScreenRecordingDenied(result, wroteFile, fileSize, wholeScreen);

        if (result.ExitCode != 0)
        {
            // screencapture also fails for non-permission reasons — notably when the target
            // window is already being de-initialized (e.g. from inside its own close handler).
            throw new MacToolException(Screencapture, result.ExitCode,
                $"'{Screencapture}' failed (exit {result.ExitCode}): {result.Stderr.Trim()} " +
                "(the target window may have closed, or the capture region is invalid).");
        }

        // A zero exit with no file, or with an empty file, still fails.
        if (!wroteFile || fileSize == 0)
        {
            throw new MacToolException(Screencapture, result.ExitCode,
                $"'{Screencapture}' produced no image (the target window may have closed, or the capture region is invalid).");
        }

        return outputPath;
    }

    private static long SafeFileLength(string path)
    {
        // Any I/O error while reading the length counts as size 0, which is treated as no image.
        try { return new FileInfo(path).Length; } catch { return 0; }
    }

    /// <summary>Runs a screen capture to <paramref name="outputPath"/> and returns that path.</summary>
    internal Task<string> CaptureScreenToFileAsync(string outputPath, int? x, int? y, int? width, int? height, CancellationToken ct = default)
        => RunScreencaptureAsync(
            outputPath,
            BuildScreenCaptureArgs(outputPath, x, y, width, height),
            // Only a full-display capture (any region part absent) counts as whole-screen.
            wholeScreen: x is null || y is null || width is null || height is null,
            ct);

    /// <summary>Runs a window-targeted capture to <paramref name="outputPath"/> and returns that path.</summary>
    internal Task<string> CaptureWindowToFileAsync(string outputPath, long windowId, CancellationToken ct = default)
        => RunScreencaptureAsync(outputPath, BuildWindowCaptureArgs(outputPath, windowId), wholeScreen: false, ct);

    private static NotSupportedException NotYet(string command, string capability)
        => new($"{capability} (via '{command}') is not implemented on macOS yet.");

    /// <summary>Reads the live screen metrics once, synchronously-blocking boundary.</summary>
    internal MacScreenMetrics ReadScreenMetrics()
    {
        // Each call launches one osascript process. The four GetVirtualScreen* getters therefore
        // make four separate reads, while OcrScreen reads once and reuses the values.
        var json = RunJxaAsync(BuildScreenInfoJxaScript()).GetAwaiter().GetResult();
        return ParseScreenInfo(json);
    }

    private static string NewScreenshotPath(string prefix)
    {
        // Creating the directory first keeps the cleanup's enumeration from failing on first use.
        // Names are local time to the millisecond.
        Directory.CreateDirectory(ScreenshotDir);
        CleanupOldScreenshots();
        var ts = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture);
        return Path.Combine(ScreenshotDir, $"{prefix}_{ts}.png");
    }

    // --- IScreenCaptureService: screen metrics (JXA + CoreGraphics, live) ---

    public int GetVirtualScreenX() => ReadScreenMetrics().VirtualX;
    public int GetVirtualScreenY() => ReadScreenMetrics().VirtualY;
    public int GetVirtualScreenWidth() => ReadScreenMetrics().VirtualWidth;
    public int GetVirtualScreenHeight() => ReadScreenMetrics().VirtualHeight;

    // --- IScreenCaptureService: screenshots (`screencapture`) ---

    public string CaptureScreen(int? x = null, int? y = null, int? width = null, int? height = null)
    {
        // The prefix follows the same all-four rule as BuildScreenCaptureArgs, so a partial region
        // is both named and captured as a full screen.
        var path = NewScreenshotPath(x is not null && y is not null && width is not null && height is not null
            ? "screen_region" : "screen");
        return CaptureScreenToFileAsync(path, x, y, width, height).GetAwaiter().GetResult();
    }

    public string CaptureWindow(nint hwnd)
    {
        // The handle carries the CoreGraphics window number, which is passed unchanged to
        // screencapture -l.
        var windowId = hwnd.ToInt64();
        var path = NewScreenshotPath($"win_{windowId}");
        return CaptureWindowToFileAsync(path, windowId).GetAwaiter().GetResult();
    }

    public string CaptureWindowByTitle(string titleSubstring)
    {
        // The first titled window in CoreGraphics list order wins. Matching is case-insensitive
        // and untitled windows are skipped, so an empty substring matches the first titled window.
        var match = ListWindows()
            .FirstOrDefault(w => !string.IsNullOrEmpty(w.Title) && w.Title.Contains(titleSubstring, StringComparison.OrdinalIgnoreCase));
        if (match is null)
            throw new ArgumentException($"No window found matching '{titleSubstring}'.");
        return CaptureWindow(new IntPtr(match.Hwnd));
    }

    // --- IScreenCaptureService: window enumeration + accessibility (JXA / HID click) ---

    public List<WindowInfo> ListWindows()
    {
        var json = RunJxaAsync(BuildListWindowsJxaScript()).GetAwaiter().GetResult();
        return ParseWindowList(json);
    }

    public ElementInfo? GetElementTree(IntPtr? hwnd = null, int? x = null, int? y = null, int maxDepth = 3)
    {
        // A zero handle is treated as no handle, which selects the whole-desktop walk.
        long? wid = hwnd is IntPtr h && h != IntPtr.Zero ? h.ToInt64() : null;
        var byPosition = x is not null && y is not null;
        // Depth is clamped to 1..5; the whole-desktop root (no hwnd, no x/y) walks only one level.
        var walkedDepth = Math.Clamp(maxDepth, 1, 5);
        // Example: maxDepth 9 walks 5 levels and maxDepth 0 walks 1. With no window and no point,
        // the desktop walk is forced to depth 1 regardless.
        if (!byPosition && wid is null) walkedDepth = 1;
        // x and y are passed only as a pair, so a lone x or y is ignored.
        var script = BuildElementTreeJxaScript(wid, byPosition ? x : null, byPosition ? y : null, walkedDepth);
        var json = RunJxaAsync(script).GetAwaiter().GetResult();
        return MacAxElementParser.ParseTree(json, walkedDepth).Root;
    }

    public ElementInfo? ReadElementAt(int x, int y)
    {
        // With depth 0 only the hit element is returned. Its children are not walked, but 'depth'
        // truncation is still flagged when it has any.
        var script = BuildElementTreeJxaScript(null, x, y, 0);
        var json = RunJxaAsync(script).GetAwaiter().GetResult();
        return MacAxElementParser.ParseTree(json, 0).Root;
    }

    public List<FoundElement> FindElements(string? name = null, string? automationId = null,
        string? controlType = null, string? className = null,
        IntPtr? hwnd = null, int maxResults = 10, int maxDepth = 8)
    {
        // Empty strings count as absent in this check, so at least one criterion must be
        // non-empty. The same check guards FindAndClick.
        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(automationId)
            && string.IsNullOrEmpty(controlType) && string.IsNullOrEmpty(className))
        {
            throw new ArgumentException("At least one search criterion is required");
        }

        // Results clamp to 1..50 and depth to 1..10, so maxDepth 20 walks 10 levels.
        var limit = Math.Clamp(maxResults, 1, 50);
        var depth = Math.Clamp(maxDepth, 1, 10);
        return FindInternal(name, automationId, controlType, className, hwnd, limit, depth).Elements;
    }

    private MacAxFound FindInternal(string? name, string? automationId, string? controlType, string? className,
        IntPtr? hwnd, int maxResults, int maxDepth)
    {
        long? wid = hwnd is IntPtr h && h != IntPtr.Zero ? h.ToInt64() : null;
        var script = BuildElementTreeJxaScript(wid, null, null, maxDepth);
        var json = RunJxaAsync(script).GetAwaiter().GetResult();
        return MacAxElementParser.ParseFound(json, maxDepth, maxResults, name, automationId, controlType, className);
    }

    public (FoundElement Element, int X, int Y) FindAndClick(
        string? name = null, string? automationId = null, string? controlType = null, string? className = null,
        IntPtr? hwnd = null, string button = "left", int maxDepth = 8)
    {
        if (string.IsNullOrEmpty(name) && string.IsNullOrEmpty(automationId)
            && string.IsNullOrEmpty(controlType) && string.IsNullOrEmpty(className))
        {
            throw new ArgumentException("At least one search criterion is required");
        }

        var depth = Math.Clamp(maxDepth, 1, 10);
        // Only the first match is used. The walk covers one window or the whole desktop, never a
        // point.
        var found = FindInternal(name, automationId, controlType, className, hwnd, maxResults: 1, depth);
        if (found.Matches.Count == 0)
            throw new InvalidOperationException($"Element not found: {FormatSearchCriteria(name, automationId, controlType, className)}");

        var match = found.Matches[0];
        var element = match.Element;
        // A disabled match throws before any input is sent.
        if (!element.IsEnabled)
            throw new InvalidOperationException($"Element is disabled: {FormatSearchCriteria(name, automationId, controlType, className)}");

        // Integer division rounds the centre down, so X 100 and Width 41 give cx 120. The returned
        // point is this centre even when AXPress did the pressing.
        var cx = element.X + element.Width / 2;
        var cy = element.Y + element.Height / 2;

        // Native AXPress only for a left-click; otherwise a synthesized HID click at the hit point.
        var pressed = false;
        // AXPress is tried only for a left click on an element that advertises AXPress. Right and
        // middle clicks always go through a synthesized click at the centre.
        if (match.CanPress && button.Equals("left", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                // The press script matches role exactly and name exactly, or any name when name is
                // null. It also requires the element's top-left to be within 6 points of
                // element.X/Y. It walks every process to depth 12 with at most 200 children per
                // node, presses the first match whose AXPress succeeds and returns "OK", otherwise
                // "MISS".
                var result = RunJxaAsync(BuildAxPressScript(match.AxRole, element.Name, element.X, element.Y)).GetAwaiter().GetResult();
                pressed = string.Equals(result, "OK", StringComparison.Ordinal);
            }
            catch
            {
                // Any failure of the press script, including a timeout or permission error, is
                // swallowed so the HID click below still runs.
                pressed = false;
            }
        }
        if (!pressed)
            Click(cx, cy, button);

        return (element, cx, cy);
    }

    public async Task<FoundElement> WaitForElement(string? name = null, string? automationId = null,
        string? controlType = null, string? className = null,
        IntPtr? hwnd = null, int timeoutMs = 10000, int pollIntervalMs = 500, int maxDepth = 8,
        CancellationToken cancellationToken = default)
    {
        // Timeout clamps to 0.5–30 s and polling to 0.1–5 s. Elapsed time is checked only between
        // polls, and each poll is a full tree walk with its own 15 s script budget, so the call
        // can return or throw well after timeoutMs.
        var timeout = Math.Clamp(timeoutMs, 500, 30000);
        var poll = Math.Clamp(pollIntervalMs, 100, 5000);
        var depth = Math.Clamp(maxDepth, 1, 10);
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < timeout)
        {
            // Cancellation is observed here and during the delay, not inside a running search,
            // which blocks synchronously.
            cancellationToken.ThrowIfCancellationRequested();
            // With no criterion, FindElements throws ArgumentException on the first pass instead
            // of waiting out the timeout.
            var found = FindElements(name, automationId, controlType, className, hwnd, maxResults: 1, maxDepth: depth);
            if (found.Count > 0)
                return found[0];
            await Task.Delay(poll, cancellationToken).ConfigureAwait(false);
        }
        throw new TimeoutException($"Element not found within {timeout}ms: {FormatSearchCriteria(name, automationId, controlType, className)}");
    }

    // --- IScreenCaptureService: mouse (CoreGraphics CGEvent via JXA) ---

    public void Click(int x, int y, string button = "left")
        => RunJxaAsync(BuildClickScript(x, y, button)).GetAwaiter().GetResult();

    /// <summary>
    /// Field 1 is the mouse-event click-state field. The second pair reuses the same event objects
    /// with the click state raised to 2, and all four events are posted in down, up, down, up
    /// order.
    /// </summary>
    public void DoubleClick(int x, int y)
        => RunJxaAsync(BuildDoubleClickScript(x, y)).GetAwaiter().GetResult();

    public void MoveTo(int x, int y)
        => RunJxaAsync(BuildMoveToScript(x, y)).GetAwaiter().GetResult();

    /// <summary>
    /// Scroll unit 1 means line units with a single wheel axis, so delta is passed straight through
    /// as a line count. The warp happens first so the wheel event targets whatever sits under (x,
    /// y).
    /// </summary>
    public void Scroll(int x, int y, int delta)
        => RunJxaAsync(BuildScrollScript(x, y, delta)).GetAwaiter().GetResult();

    // --- IScreenCaptureService: keyboard (System Events keystroke / key code) ---

    public void TypeText(string text)
        => RunAppleScriptAsync(BuildTypeTextScript(text)).GetAwaiter().GetResult();

    public void SendKeys(string keys)
        => RunAppleScriptAsync(BuildSendKeysScript(keys)).GetAwaiter().GetResult();

    // --- IScreenCaptureService: cursor + Retina-aware screen size (JXA + AppKit, live) ---

    public (int X, int Y) GetCursorPosition()
    {
        var json = RunJxaAsync(BuildGetCursorScript()).GetAwaiter().GetResult();
        return ParseCursorPosition(json);
    }

    public (int Width, int Height) GetScreenSize()
    {
        var m = ReadScreenMetrics();
        // These are points; on Retina the pixel size is larger by the factor from GetDpiScale.
        return (m.MainWidth, m.MainHeight);
    }

    public (double X, double Y) GetDpiScale()
    {
        try
        {
            var m = ReadScreenMetrics();
            // The same Retina factor is reported for both axes. A non-positive scale or any failed
            // read degrades to 1.0, whereas the other metric getters let the exception propagate.
            return m.Scale > 0 ? (m.Scale, m.Scale) : (1.0, 1.0);
        }
        catch
        {
            return (1.0, 1.0);
        }
    }

    // --- IScreenCaptureService: clipboard (`pbcopy`/`pbpaste`/`osascript`/JXA + AppKit) ---
    //
    // macOS exposes the clipboard as a system pasteboard (NSPasteboard) rather than a
    // named OS library with a named enumeration — the UTI strings and "files vs text vs
    // image" decisions below are derived from that, matching the same has-text / has-image /
    // has-file-list surface the Windows service returns.

    public string? GetClipboardText()
        => ParseClipboardText(ReadPasteboardTextAsync().GetAwaiter().GetResult());

    public object GetClipboardInfo()
    {
        // `clipboard info` prints the pasteboard's type/size pairs as one comma-separated list;
        // ParseClipboardInfo drops the numeric sizes and keeps the type names.
        const string script = "clipboard info";
        // RunAppleScriptAsync has already trimmed the output before it is split.
        var stdout = RunAppleScriptAsync(script).GetAwaiter().GetResult();
        var (hasText, hasImage, hasFileList, formats) = ParseClipboardInfo(stdout);
        // The anonymous object's property names are what the caller serialises, matching the
        // Windows service's shape.
        return new { hasText, hasImage, hasFileList, formats };
    }

    /// <summary>
    /// The script skips non-file URLs, so a pasteboard with no file URLs yields null.
    /// </summary>
    public string[]? GetClipboardFiles()
        => ParseFileList(RunJxaAsync(BuildGetFilesJxaScript()).GetAwaiter().GetResult());

    public string? GetClipboardImage()
    {
        // When the clipboard holds no image, the script returns before opening the file, so no
        // file is created at outputPath.
        Directory.CreateDirectory(ScreenshotDir);
        CleanupOldClipboardImages();
        var outputPath = Path.Combine(ScreenshotDir,
            $"clipboard_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
        var status = RunAppleScriptAsync(BuildClipboardImageToFileScript(outputPath)).GetAwaiter().GetResult();
        return ParseClipboardImageResult(status, outputPath);
    }

    public void SetClipboardText(string text)
        => WritePasteboardTextAsync(text).GetAwaiter().GetResult();

    /// <summary>
    /// Paths enter the script as a JSON array literal, so quotes and backslashes need no extra
    /// escaping. The pasteboard is cleared first, so an empty array leaves it empty.
    /// </summary>
    public void SetClipboardFiles(string[] paths)
        => RunJxaAsync(BuildSetFilesJxaScript(paths)).GetAwaiter().GetResult();

    internal void SetClipboardImageFromPngFile(string pngPath)
        => RunAppleScriptAsync(BuildSetClipboardImageFromFileScript(pngPath)).GetAwaiter().GetResult();

    /// <summary>
    /// Removes leftover clipboard PNGs from interrupted sessions. Only clipboard-image writes
    /// (<c>clipboard_</c> prefix) are touched here, with a 2h TTL.
    /// </summary>
    private static void CleanupOldClipboardImages()
    {
        try
        {
            // The cutoff is two hours by local last-write time, and only files matching
            // clipboard_*.png are examined.
            var cutoff = DateTime.Now.AddHours(-2);
            foreach (var file in Directory.EnumerateFiles(ScreenshotDir, "clipboard_*.png"))
            {
                if (File.GetLastWriteTime(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch { /* best-effort: don't fail the primary operation */ }
    }

    /// <summary>Removes leftover non-clipboard screenshots older than 1h from interrupted prior sessions.</summary>
    private static void CleanupOldScreenshots()
    {
        try
        {
            // The one-hour cutoff uses local last-write time, and files are removed on the next
            // capture after they pass it.
            var cutoff = DateTime.Now.AddHours(-1);
            foreach (var file in Directory.EnumerateFiles(ScreenshotDir, "*.png"))
            {
                if (Path.GetFileName(file).StartsWith("clipboard_", StringComparison.Ordinal))
                    continue; // own retention policy above — don't delete under its feet
                if (File.GetLastWriteTime(file) < cutoff)
                    File.Delete(file);
            }
        }
        catch { /* best-effort cleanup, don't fail the primary operation */ }
    }

    // --- IScreenCaptureService: OCR (Vision framework via JXA) ---

    /// <summary>
    /// JXA that runs a <c>VNRecognizeTextRequest</c> over the PNG at <paramref name="pngPath"/> and
    /// returns Vision's observations serialized as JSON. Vision reports every bounding box in
    /// normalized (0..1) coordinates with a BOTTOM-LEFT origin — <see cref="MacVisionOcrParser.ParseOcrResult"/>
    /// converts to top-left and adds the capture region's screen offset.
    ///
    /// Each observation's top candidate is split on spaces; every word's own rectangle comes from
    /// <c>boundingBoxForRange:error:</c>, falling back to the whole line's rectangle when that
    /// call yields nothing or throws.
    /// </summary>
    internal static string BuildOcrJxaScript(string pngPath, string? language)
    {
        // A null or blank language leaves recognitionLanguages unset, so Vision uses its default.
        // Otherwise the single language is JSON-serialised into the script.
        var langClause = string.IsNullOrWhiteSpace(language)
            ? string.Empty
            : $"req.recognitionLanguages = [{JsonSerializer.Serialize(language)}];\n";
        // Word offsets come from indexOf, starting at a running cursor, so repeated words map to
        // successive occurrences. Empty parts from double spaces advance the cursor by one.
        // Example: "ab  cd" splits into "ab", "", "cd", and "cd" is found at index 4.
        return "ObjC.import('Vision');\n"
            + "ObjC.import('CoreGraphics');\n"
            + "ObjC.import('Foundation');\n"
            + $"var path = {JsonSerializer.Serialize(pngPath)};\n"
            + "var url = $.NSURL.fileURLWithPath(path);\n"
            + "var src = $.CGImageSourceCreateWithURL(url, $());\n"
            + "var img = $.CGImageSourceCreateImageAtIndex(src, 0, $());\n"
            + "var imageWidth = $.CGImageGetWidth(img);\n"
            + "var imageHeight = $.CGImageGetHeight(img);\n"
            + "var handler = $.VNImageRequestHandler.alloc.initWithCGImageOptions(img, $());\n"
            + "var req = $.VNRecognizeTextRequest.alloc.init;\n"
            + "req.usesLanguageCorrection = true;\n"
            + langClause
            + "handler.performRequestsError([req], $());\n"
            + "var results = req.results;\n"
            + "var observations = [];\n"
            // NSArray is walked with .count and .objectAtIndex(i).
            + "var n = results ? results.count : 0;\n"
            + "function boxOf(r) { return { x: r.origin.x, y: r.origin.y, width: r.size.width, height: r.size.height }; }\n"
            + "for (var i = 0; i < n; i++) {\n"
            + "  var obs = results.objectAtIndex(i);\n"
            + "  var cands = obs.topCandidates(1);\n"
            + "  if (!cands || cands.count === 0) continue;\n"
            + "  var top = cands.objectAtIndex(0);\n"
            + "  var str = ObjC.unwrap(top.string) || '';\n"
            + "  var lineBox = boxOf(obs.boundingBox);\n"
            + "  var words = [];\n"
            + "  var parts = str.split(' ');\n"
            + "  var cursor = 0;\n"
            + "  for (var w = 0; w < parts.length; w++) {\n"
            + "    var word = parts[w];\n"
            + "    if (word.length === 0) { cursor += 1; continue; }\n"
            + "    var start = str.indexOf(word, cursor); if (start < 0) start = cursor; cursor = start + word.length;\n"
            + "    var wbox = lineBox;\n"
            + "    try { var ro = top.boundingBoxForRangeError($.NSMakeRange(start, word.length), $()); if (ro) wbox = boxOf(ro.boundingBox); } catch (e) {}\n"
            + "    words.push({ text: word, boundingBox: wbox });\n"
            + "  }\n"
            + "  observations.push({ text: str, boundingBox: lineBox, words: words });\n"
            + "}\n"
            + "JSON.stringify({ imageWidth: imageWidth, imageHeight: imageHeight, observations: observations });";
    }

    /// <summary>JXA that lists <c>VNRecognizeTextRequest.supportedRecognitionLanguagesAndReturnError</c> for the current Vision configuration.</summary>
    internal static string BuildOcrLanguagesJxaScript()
        => "ObjC.import('Vision');\n"
            + "var req = $.VNRecognizeTextRequest.alloc.init;\n"
            + "var langs = req.supportedRecognitionLanguagesAndReturnError($());\n"
            + "JSON.stringify(ObjC.deepUnwrap(langs) || []);";

    /// <summary>
    /// Returns the same shape the Windows OCR path emits — <c>text</c>,
    /// <c>textAngle</c>, <c>lineCount</c>, and <c>lines[].{text, words[].{text,x,y,width,height}}</c>
    /// — so MCP-layer code reading the result never branches on platform.
    /// </summary>
    private static object ToWindowsOcrShape(MacOcrResult result) => new
    {
        text = result.Text,
        textAngle = result.TextAngle,
        lineCount = result.LineCount,
        lines = result.Lines.Select(l => new
        {
            text = l.Text,
            words = l.Words.Select(w => new { text = w.Text, x = w.X, y = w.Y, width = w.Width, height = w.Height }).ToArray(),
        }).ToArray(),
    };

    /// <summary>Deletes <paramref name="path"/> if it exists; best-effort (the capture already happened).</summary>
    private static void TryDeletePng(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { /* cleanup is opportunistic */ }
    }

    public async Task<object> OcrRegion(int x, int y, int width, int height, string? language = null)
    {
        // Capture the exact requested rectangle to a temp PNG first, then OCR that file via Vision.
        var png = NewScreenshotPath("ocr_region");
        try
        {
            // All four region values are present here, so this is a -R capture that is not flagged
            // whole-screen.
            await CaptureScreenToFileAsync(png, x, y, width, height).ConfigureAwait(false);
            var script = BuildOcrJxaScript(png, language);
            var json = await RunJxaAsync(script).ConfigureAwait(false);
            // The parser receives the capture rectangle so it can add x/y back onto Vision's
            // region-relative boxes.
            return ToWindowsOcrShape(MacVisionOcrParser.ParseOcrResult(json, x, y, width, height));
        }
        finally
        {
            // The temp PNG is removed whether capture, OCR or parsing failed.
            TryDeletePng(png);
        }
    }

    public async Task<object> OcrScreen(string? language = null)
    {
        var metrics = ReadScreenMetrics();
        var (x, y, width, height) = (metrics.VirtualX, metrics.VirtualY, metrics.VirtualWidth, metrics.VirtualHeight);
        var png = NewScreenshotPath("ocr_screen");
        try
        {
            // The whole virtual union is captured with -R, yet flagged whole-screen so the
            // permission guard judges it as a full-display capture.
            await RunScreencaptureAsync(png, BuildScreenCaptureArgs(png, x, y, width, height), wholeScreen: true).ConfigureAwait(false);
            var script = BuildOcrJxaScript(png, language);
            var json = await RunJxaAsync(script).ConfigureAwait(false);
            return ToWindowsOcrShape(MacVisionOcrParser.ParseOcrResult(json, x, y, width, height));
        }
        finally
        {
            TryDeletePng(png);
        }
    }

    public string[] GetOcrLanguages()
    {
        var json = RunJxaAsync(BuildOcrLanguagesJxaScript()).GetAwaiter().GetResult();
        return MacVisionOcrParser.ParseOcrLanguages(json);
    }
}
