using System.Text.Json;
using QuaraLia.Core.Abstractions;

namespace QuaraLia.Core.Services.ComputerUse;

/// <summary>
/// Pure, deterministic parsing of the JSON produced by the macOS Accessibility read
/// script (<see cref="MacOSPlatformHost"/> <c>BuildSnapshotScript</c>).
///
/// Separated from macOS-only JXA execution so the mapping + filtering logic can be
/// unit-tested on any platform with a canned JSON fixture. Every method here must be
/// fully deterministic for a given input.
///
/// The JSON contract (see <c>BuildSnapshotScript</c> for the producer) is:
///   {
///     "truncated": bool, "reason": "time"|"count"|"depth"|null,
///     "root": { "role", "subrole", "name", "description", "value", "position": [x,y],
///               "size": [w,h], "enabled" (absent ⇒ true), "offscreen" (absent ⇒ false),
///               "press", "children": [ ...one-level-expanded children... ] }
///   }
/// Geometry is reported in absolute screen coordinates — there is no CoordinateSpace
/// rebasing and no offset here.
/// </summary>
internal static class MacAxElementParser
{
    /// <summary>Hard cap on children surfaced per node.</summary>
    internal const int MaxChildrenPerNode = 50;

    /// <summary>
    /// Maps an AXRole (+ optional AXSubrole) to the cross-platform control-type vocabulary so
    /// <c>Find</c>/<c>GetElementTree</c> filters compose with Windows/Linux. Unknown roles → <c>Custom</c>.
    /// </summary>
    internal static string MapAxRoleToControlType(string axRole, string axSubrole)
    {
        // AXRow whose subrole is AXOutlineRow is a TreeItem; a bare AXRow is a DataItem.
        if (string.Equals(axRole, "AXRow", StringComparison.Ordinal)
            && string.Equals(axSubrole, "AXOutlineRow", StringComparison.Ordinal))
        {
            // This check must run before the switch, which would map every AXRow to DataItem.
            return "TreeItem";
        }

        // Role strings compare case-sensitively, and a missing role lands on Custom.
        return axRole switch
        {
            "AXButton" => "Button",
            "AXTextField" => "Edit",
            "AXTextArea" => "Edit",
            "AXStaticText" => "Text",
            "AXCheckBox" => "CheckBox",
            "AXRadioButton" => "RadioButton",
            "AXPopUpButton" => "ComboBox",
            "AXComboBox" => "ComboBox",
            "AXList" => "List",
            "AXRow" => "DataItem",
            "AXCell" => "DataItem",
            "AXMenu" => "Menu",
            "AXMenuItem" => "MenuItem",
            "AXMenuBarItem" => "MenuItem",
            "AXMenuBar" => "MenuBar",
            "AXTabGroup" => "Tab",
            "AXWindow" => "Window",
            "AXLink" => "Hyperlink",
            "AXImage" => "Image",
            "AXToolbar" => "ToolBar",
            "AXScrollBar" => "ScrollBar",
            "AXSlider" => "Slider",
            "AXProgressIndicator" => "ProgressBar",
            "AXGroup" => "Group",
            "AXOutline" => "Tree",
            "AXOutlineRow" => "TreeItem",
            "AXTable" => "DataGrid",
            "AXSplitter" => "Separator",
            _ => "Custom",
        };
    }

    /// <summary>
    /// Normalizes a human control-type filter (e.g. "button", "checkbox", "menuitem") into the
    /// same vocabulary <see cref="MapAxRoleToControlType"/> emits, so a filter composes with the
    /// Windows/Linux tree-shaped enumeration. Unknown filters → <c>null</c>.
    /// </summary>
    internal static string? NormalizeControlTypeFilter(string controlType)
    {
        // Input is not trimmed, so " button" counts as unknown. Several results here, such as
        // ListItem, Spinner or Pane, are never produced by MapAxRoleToControlType, so filtering by
        // them on macOS finds nothing.
        return controlType.ToLowerInvariant() switch
        {
            "button" => "Button",
            "edit" or "textbox" => "Edit",
            "text" or "label" => "Text",
            "check" or "checkbox" => "CheckBox",
            "radio" or "radiobutton" => "RadioButton",
            "combo" or "combobox" or "dropdown" => "ComboBox",
            "list" => "List",
            "listitem" => "ListItem",
            "menu" => "Menu",
            "menuitem" => "MenuItem",
            "menubar" => "MenuBar",
            "tab" => "Tab",
            "tabitem" => "TabItem",
            "tree" => "Tree",
            "treeitem" => "TreeItem",
            "window" => "Window",
            "link" or "hyperlink" => "Hyperlink",
            "image" => "Image",
            "toolbar" => "ToolBar",
            "scrollbar" => "ScrollBar",
            "slider" => "Slider",
            "spinner" => "Spinner",
            "progressbar" => "ProgressBar",
            "document" => "Document",
            "pane" => "Pane",
            "group" => "Group",
            "table" or "datagrid" => "DataGrid",
            "dataitem" or "row" => "DataItem",
            "custom" => "Custom",
            "titlebar" => "TitleBar",
            "statusbar" => "StatusBar",
            "header" => "Header",
            "headeritem" => "HeaderItem",
            "thumb" => "Thumb",
            "tooltip" => "ToolTip",
            "separator" => "Separator",
            _ => null,
        };
    }

    /// <summary>
    /// True when the requested class matches — i.e. it equals the raw AXRole string or (when
    /// present) the raw AXSubrole string, case-insensitively. A dual Role/Class filter
    /// AND-joins the normalized Role with this raw-class check rather than replacing it.
    /// </summary>
    internal static bool MatchesClassName(string className, string axRole, string? axSubrole)
    {
        // Comparison is against the raw AX strings, so "axbutton" matches the role AXButton.
        return string.Equals(className, axRole, StringComparison.OrdinalIgnoreCase)
            || (axSubrole is not null
                && string.Equals(className, axSubrole, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Parses the `get snapshot` output: a {truncated, reason, root} envelope.</summary>
    internal static MacAxTree ParseTree(string? jxaJson, int maxDepth)
    {
        if (maxDepth < 0)
        {
            maxDepth = 0; // depth is untrusted; clamp to the root only
        }

        // Empty, malformed and non-object input all yield a null root with no truncation, so
        // callers cannot tell them apart.
        if (string.IsNullOrWhiteSpace(jxaJson))
        {
            return new MacAxTree(null, Truncated: false, Reason: null);
        }

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(jxaJson);
        }
        catch (JsonException)
        {
            return new MacAxTree(null, Truncated: false, Reason: null);
        }

        // Every value is copied into the result before the document is disposed, and no
        // JsonElement from it may outlive this block.
        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new MacAxTree(null, Truncated: false, Reason: null);
            }

            bool truncated = GetBool(root, "truncated");
            // A truncated envelope with a missing or non-string reason reports "time", and a
            // reason sent without truncated is ignored. Once reason is set here, later depth or
            // count flags never replace it.
            string? reason = truncated ? (GetString(root, "reason") ?? "time") : null;

            if (!root.TryGetProperty("root", out var rootNode) || rootNode.ValueKind != JsonValueKind.Object)
            {
                // The envelope's truncation still applies when the root is missing.
                return new MacAxTree(null, truncated, reason);
            }

            var info = BuildElementInfo(rootNode, depth: 0, maxDepth, ref truncated, ref reason);
            return new MacAxTree(info, truncated, reason);
        }
    }

    /// <summary>Parses the `find` output: built by walking the raw envelope directly (not via ParseTree).</summary>
    internal static MacAxFound ParseFound(
        string? jxaJson,
        int maxDepth,
        int maxResults,
        string? name,
        string? automationId,
        string? controlType,
        string? className)
    {
        if (maxDepth < 0)
        {
            maxDepth = 0; // depth is untrusted; clamp to the root only
        }

        // For example, maxResults 0 or -5 becomes 1.
        if (maxResults < 1)
        {
            maxResults = 1; // keep at least one result so the cap logic below is meaningful
        }

        var matches = new List<MacAxMatch>();
        string? normalizedType = null;
        if (!string.IsNullOrEmpty(controlType))
        {
            // This is checked before the JSON is looked at, so an unknown control type throws even
            // when the snapshot is empty or malformed.
            normalizedType = NormalizeControlTypeFilter(controlType)
                ?? throw new ArgumentException($"Unknown control type: '{controlType}'");
        }

        if (string.IsNullOrWhiteSpace(jxaJson))
        {
            return new MacAxFound(matches, Truncated: false, Reason: null);
        }

        // The snapshot carries no automation id for macOS elements, so an automationId
        // filter yields nothing here, not an error.
        bool automationIdRequested = !string.IsNullOrEmpty(automationId);

        JsonDocument doc;
        try
        {
            doc = JsonDocument.Parse(jxaJson);
        }
        catch (JsonException)
        {
            return new MacAxFound(matches, Truncated: false, Reason: null);
        }

        using (doc)
        {
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new MacAxFound(matches, Truncated: false, Reason: null);
            }

            bool truncated = GetBool(root, "truncated");
            string? reason = truncated ? (GetString(root, "reason") ?? "time") : null;

            // With an automationId filter the walk is skipped, but the envelope's own truncation
            // is still reported.
            if (!automationIdRequested
                && root.TryGetProperty("root", out var rootNode)
                && rootNode.ValueKind == JsonValueKind.Object)
            {
                CollectMatches(rootNode, depth: 0, maxDepth, maxResults,
                    name, normalizedType, className, matches, ref truncated, ref reason);
            }

            return new MacAxFound(matches, truncated, reason);
        }
    }

    /// <summary>
    /// Converts one script node into the shared <see cref="ElementInfo"/> shape:
    /// <c>ControlType</c> mapped via <see cref="MapAxRoleToControlType"/>, with no
    /// <c>AutomationId</c> and no <c>ClassName</c>.
    ///
    /// <c>depth</c> is the node's distance from the root; each child is recursed with
    /// <c>depth + 1</c> and children are only expanded while <c>depth &lt; maxDepth</c>.
    /// </summary>
    private static ElementInfo BuildElementInfo(
        JsonElement node, int depth, int maxDepth, ref bool truncated, ref string? reason)
    {
        var (role, subrole) = RoleOf(node);
        var (x, y, width, height) = BoundsOf(node);

        List<ElementInfo>? children = null;
        // For example, maxDepth 0 yields the root only, and maxDepth 1 adds its direct children,
        // each with Children null.
        if (depth < maxDepth && node.TryGetProperty("children", out var childArray)
            && childArray.ValueKind == JsonValueKind.Array)
        {
            if (childArray.GetArrayLength() > MaxChildrenPerNode)
            {
                Flag(ref truncated, ref reason, "count");
            }

            children = new List<ElementInfo>();
            foreach (var child in childArray.EnumerateArray())
            {
                if (children.Count >= MaxChildrenPerNode)
                {
                    break;
                }

                if (child.ValueKind == JsonValueKind.Object)
                {
                    children.Add(BuildElementInfo(child, depth + 1, maxDepth, ref truncated, ref reason));
                }
            }

            // An array with no object entries is reported as null, the same as a leaf.
            if (children.Count == 0)
            {
                children = null;
            }
        }
        else if (depth >= maxDepth
                 && node.TryGetProperty("children", out var childrenRaw)
                 && childrenRaw.ValueKind == JsonValueKind.Array
                 && childrenRaw.GetArrayLength() > 0)
        {
            // There were children to expand, but we're already at the depth cap.
            // This node's own attributes are still read above; only its descendants are unreachable.
            Flag(ref truncated, ref reason, "depth");
        }

        return new ElementInfo(
            ControlType: MapAxRoleToControlType(role, subrole),
            Name: NameOf(node),
            AutomationId: null,
            ClassName: null,
            Value: GetString(node, "value"),
            IsEnabled: GetBool(node, "enabled", defaultValue: true),
            IsOffscreen: IsOffscreen(node, width, height),
            X: x,
            Y: y,
            Width: width,
            Height: height,
            Children: children);
    }

    private static void CollectMatches(
        JsonElement node,
        int depth,
        int maxDepth,
        int maxResults,
        string? name,
        string? normalizedType,
        string? className,
        List<MacAxMatch> matches,
        ref bool truncated,
        ref string? reason)
    {
        // Stopping at maxResults is not reported as truncation. Only the envelope, depth and count
        // limits set the flag.
        if (matches.Count >= maxResults)
        {
            return;
        }

        var (role, subrole) = RoleOf(node);
        var (x, y, width, height) = BoundsOf(node);

        // A hidden or non-matching node is still descended into, so visible children of zero-size
        // or offscreen containers can still match.
        if (width > 0 && height > 0 && !IsOffscreen(node, width, height)
            && Matches(node, role, subrole, name, normalizedType, className))
        {
            var element = new FoundElement(
                ControlType: MapAxRoleToControlType(role, subrole),
                Name: NameOf(node),
                AutomationId: null,
                ClassName: null,
                Value: GetString(node, "value"),
                IsEnabled: GetBool(node, "enabled", defaultValue: true),
                X: x, Y: y, Width: width, Height: height);
            // CanPress is false unless the node sends press as true or "true".
            matches.Add(new MacAxMatch(element, GetBool(node, "press"), role));

            if (matches.Count >= maxResults)
            {
                return;
            }
        }

        // This runs after the node itself was tested, so a node at maxDepth can still match and
        // only its children are cut off. With maxDepth 0 only the root is searched.
        if (depth >= maxDepth)
        {
            // Don't treat "there's nothing there to expand" as truncation when the node is
            // a leaf to begin with.
            if (node.TryGetProperty("children", out var childArray)
                && childArray.ValueKind == JsonValueKind.Array
                && childArray.GetArrayLength() > 0)
            {
                Flag(ref truncated, ref reason, "depth");
            }
            return;
        }

        if (!node.TryGetProperty("children", out var children) || children.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        // The count flag uses the raw array length, non-object entries included.
        if (children.GetArrayLength() > MaxChildrenPerNode)
        {
            Flag(ref truncated, ref reason, "count");
        }

        int childIndex = 0;
        foreach (var child in children.EnumerateArray())
        {
            if (matches.Count >= maxResults)
            {
                return;
            }

            // Only object entries advance childIndex, so up to 50 object children are visited even
            // when non-object entries are mixed in.
            if (childIndex >= MaxChildrenPerNode)
            {
                return;
            }

            if (child.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            childIndex++;
            CollectMatches(child, depth + 1, maxDepth, maxResults,
                name, normalizedType, className, matches, ref truncated, ref reason);
        }
    }

    private static bool Matches(
        JsonElement node,
        string role,
        string? subrole,
        string? name,
        string? normalizedType,
        string? className)
    {
        if (!string.IsNullOrEmpty(name))
        {
            var elementName = NameOf(node) ?? string.Empty;
            // Matching is a case-insensitive substring test, so "save" finds "Save As". A node
            // with neither name nor description fails any non-empty name filter.
            if (!elementName.Contains(name, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        if (normalizedType is not null
            && !string.Equals(
                MapAxRoleToControlType(role, subrole), normalizedType, StringComparison.Ordinal))
        {
            return false;
        }

        if (!string.IsNullOrEmpty(className) && !MatchesClassName(className, role, subrole))
        {
            return false;
        }

        // All filters are AND-joined, and with none set every visible node matches.
        return true;
    }

    private static (string? Role, string? Subrole) RoleOf(JsonElement node)
        => (GetString(node, "role"), GetString(node, "subrole"));

    private static string? NameOf(JsonElement node)
    {
        // The name wins over the description; the description is the fallback.
        var name = GetString(node, "name");
        // An empty name counts as absent and falls through to the description, and an empty
        // description gives null.
        if (!string.IsNullOrEmpty(name))
        {
            return name;
        }

        var description = GetString(node, "description");
        return string.IsNullOrEmpty(description) ? null : description;
    }

    private static (int X, int Y, int W, int H) BoundsOf(JsonElement node)
    {
        // Doubles are used for intermediate arithmetic; non-finite values yield empty bounds.
        var (px, py) = GetPair(node, "position");
        var (ww, hh) = GetPair(node, "size");
        if (!(double.IsFinite(px) && double.IsFinite(py) && double.IsFinite(ww) && double.IsFinite(hh)))
        {
            // All-zero bounds make the node count as offscreen, so it is never a find match. A
            // missing position or size also reads as zeros.
            return (0, 0, 0, 0);
        }
        return (ToPoint(px), ToPoint(py), ToPoint(ww), ToPoint(hh));
    }

    /// <summary>
    /// Clamps a macOS coordinate to ±<see cref="MaxPointMagnitude"/> and rounds it
    /// (to nearest, ties to even) to the shared contract's Int32.
    /// </summary>
    private static int ToPoint(double v)
        => (int)Math.Round(Math.Clamp(v, -MaxPointMagnitude, MaxPointMagnitude));

    /// <summary>
    /// Clamping before the cast keeps the conversion inside Int32. For example, 2e9 becomes
    /// 1000000, 1234.5 rounds to 1234 and 1235.5 rounds to 1236.
    /// </summary>
    private const double MaxPointMagnitude = 1e6;

    /// <summary>
    /// A zero or negative size counts as offscreen whatever the offscreen flag says, in both the
    /// tree and find results.
    /// </summary>
    private static bool IsOffscreen(JsonElement node, int w, int h)
        => GetBool(node, "offscreen") || w <= 0 || h <= 0;

    private static (double X, double Y) GetPair(JsonElement obj, string name)
    {
        if (obj.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.Array
            && value.GetArrayLength() >= 2)
        {
            return (NumberAt(value, 0), NumberAt(value, 1));
        }

        return (0, 0);
    }

    private static double NumberAt(JsonElement array, int index)
    {
        var e = array[index];
        // Invariant culture makes "1.5" parse the same under any locale. A string such as "NaN"
        // can still come back non-finite, and BoundsOf screens that out.
        return e.ValueKind switch
        {
            JsonValueKind.Number => e.GetDouble(),
            JsonValueKind.String => double.TryParse(
                e.GetString(), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0d,
            _ => 0d,
        };
    }

    private static string? GetString(JsonElement obj, string name)
        => obj.TryGetProperty(name, out var prop) && prop.ValueKind == JsonValueKind.String
            ? prop.GetString()
            : null;

    /// <summary>
    /// Accepts a JSON bool or the strings "true"/"false".
    /// Absent/unparseable → <paramref name="defaultValue"/>.
    /// </summary>
    private static bool GetBool(JsonElement obj, string name, bool defaultValue = false)
    {
        if (!obj.TryGetProperty(name, out var prop))
        {
            return defaultValue;
        }

        switch (prop.ValueKind)
        {
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            case JsonValueKind.String:
                // bool.TryParse ignores case, so "True" and "FALSE" are accepted. Numbers such as
                // 1 fall back to the default.
                return bool.TryParse(prop.GetString(), out var b) ? b : defaultValue;
            default:
                return defaultValue;
        }
    }

    private static void Flag(ref bool truncated, ref string? reason, string why)
    {
        truncated = true;
        // For example, a "count" hit followed by a "depth" hit leaves truncated true and reason
        // "count".
        reason ??= why; // first cause wins
    }
}

internal readonly record struct MacAxTree(ElementInfo? Root, bool Truncated, string? Reason);

internal readonly record struct MacAxMatch(FoundElement Element, bool CanPress, string AxRole);

internal readonly record struct MacAxFound(
    IReadOnlyList<MacAxMatch> Matches, bool Truncated, string? Reason)
{
    /// <summary>Elements only, for contracts that have no CanPress slot.</summary>
    internal List<FoundElement> Elements
    {
        get
        {
            // A fresh list is built on every read.
            var list = new List<FoundElement>(Matches.Count);
            foreach (var match in Matches)
            {
                list.Add(match.Element);
            }

            return list;
        }
    }
}
