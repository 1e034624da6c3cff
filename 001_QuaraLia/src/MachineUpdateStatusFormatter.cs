using QuaraLia.Core.Mesh;
using QuaraLia.Core.Services;

namespace QuaraLia;

/// <summary>Pure UI glue for the mesh-card self-update status line. The card's
/// status line is a free-text string; this turns a typed
/// <see cref="MachineUpdateOutcome"/> into the deterministic label a card
/// renders verbatim. See <see cref="MachineUpdateStatusFormatter.Describe"/>.</summary>
public static class MachineUpdateStatusFormatter
{
    // Deterministic status line per outcome. AvailableVersion appears only when
    // a peer actually reported one (never fabricated) — see FormatAvailable.
    public static string Describe(MachineUpdateOutcome outcome,
        string? currentVersion, string? availableVersion) => outcome switch
    {
        MachineUpdateOutcome.UpToDate => "Up to date",
        MachineUpdateOutcome.UpdateAvailable => FormatAvailable(currentVersion, availableVersion),
        MachineUpdateOutcome.Updating => "Updating… node will restart",
        MachineUpdateOutcome.CheckFailed => "Check failed",
        MachineUpdateOutcome.NotSupported => "Update not supported on this node",
        _ => "Update status unknown",
    };

    private static string FormatAvailable(string? current, string? available)
    {
        bool hasCurrent = !string.IsNullOrWhiteSpace(current);
        bool hasAvailable = !string.IsNullOrWhiteSpace(available);
        // Whitespace-only versions count as missing. A current version without an available one is
        // dropped: ("1.2", null) gives plain "Update available".
        if (hasCurrent && hasAvailable) return $"Update available ({current}→{available})";
        if (hasAvailable) return $"Update available ({available})";
        return "Update available";
    }

    // Map a peer failure code to the card's reason line. UNKNOWN_METHOD /
    // METHOD_UNAVAILABLE is the expected failure on a node that predates
    // remote update, so it gets the deterministic copy — not a generic error.
    public static string MapUpdateErrorCode(string? code) => code switch
    {
        "UNKNOWN_METHOD" or "METHOD_UNAVAILABLE" =>
            "This node predates remote update. Update it once from the Mac: "
            + "curl -fsSL https://downloads.example/admin/quaralia/macos/install.sh | bash",
        "MACHINE_OFFLINE" => "Node offline",
        _ => "Update not available",
    };

    // The version floor chip: returns the chip label when the reported version
    // is below the host floor, or null otherwise. Observational — no gating.
    public static string? DescribeVersionFloor(string? reportedVersion)
        => HostMachinePolicy.IsBelowHostFloor(reportedVersion) ? "Out of date" : null;

    /// <summary>Render one stored rollback event as the chip's text —
    /// <c>"Rolled back from X"</c> or <c>"Rolled back X→Y on 2026-04-30 02:15 UTC"</c>,
    /// with the reason appended when present. Null in, null out: the caller
    /// shows a <i>stored</i> event, it never invents one.</summary>
    public static string? DescribeRollback(NodeRollbackEvent? ev)
    {
        if (ev is null) return null;

        // A missing FromVersion becomes "unknown" so the head always names a source. A missing
        // ToVersion switches to the shorter "from" form.
        string from = string.IsNullOrWhiteSpace(ev.FromVersion) ? "unknown" : ev.FromVersion!.Trim();
        string? to = string.IsNullOrWhiteSpace(ev.ToVersion) ? null : ev.ToVersion!.Trim();

        string head = to is null
            ? "Rolled back from " + from
            : "Rolled back " + from + "→" + to;

        // default(DateTime) is treated as no timestamp, so an unset value never prints as year
        // 0001.
        if (ev.TimestampUtc is { } ts && ts != default)
        {
            // Unspecified kind is taken as already UTC. ToUniversalTime would treat it as local
            // time and shift it by the machine's offset.
            var utc = ts.Kind == System.DateTimeKind.Unspecified
                ? System.DateTime.SpecifyKind(ts, System.DateTimeKind.Utc)
                : ts.ToUniversalTime();
            // Invariant culture keeps digits and separators fixed whatever the user's locale.
            head += " on " + utc.ToString("yyyy-MM-dd HH:mm 'UTC'",
                System.Globalization.CultureInfo.InvariantCulture);
        }

        // A null or whitespace-only reason adds nothing. Otherwise it follows the head after " —
        // ".
        string reason = ev.Reason?.Trim() ?? "";
        return reason.Length > 0 ? head + " — " + reason : head;
    }
}
