namespace QuaraLia;

// Pure rendering of one machine's usage answer into the card's single usage
// line — same kind of seam as MachineAccountFormatter: state in, card text out.
public readonly record struct MachineUsageView(
    string UsageText,
    UsageState State,
    string? Reason);

/// <summary>
/// All three percentages go through Percent, so each rounds halves away from zero (12.5 gives
/// "13%"). NoAnswer puts its reason both in the line and in Reason. MapError's codes mirror the
/// account and update mappings with shorter wording.
/// </summary>
public static class MachineUsageFormatter
{
    // The answered line: session / weekly / daily, rendered through the same
    // Percent() humaniser the machine metrics use, never a raw double.
    public static MachineUsageView Answered(double session, double weekly, double daily)
        => new(
            "Usage: " + MachineMetricsFormatter.Percent(session)
                + " / " + MachineMetricsFormatter.Percent(weekly)
                + " / " + MachineMetricsFormatter.Percent(daily),
            UsageState.Answered,
            null);

    // The node's own words about a missed answer go to the card verbatim.
    public static MachineUsageView NoAnswer(string reason)
        => new("Usage: " + reason, UsageState.NoAnswer, reason);

    // Found the node, haven't asked it yet.
    public static MachineUsageView NotAsked()
        => new("Usage: checking…", UsageState.NotAsked, null);

    // Peer failure code → the card's reason phrasing.
    public static string MapError(string code) => code switch
    {
        "UNKNOWN_METHOD" or "METHOD_UNAVAILABLE" => "not supported on this node",
        "MACHINE_OFFLINE" => "node offline",
        _ => "unavailable",
    };
}
