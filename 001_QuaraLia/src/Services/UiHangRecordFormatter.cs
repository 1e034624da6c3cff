using System.Globalization;
using QuaraLia.Core.Services;

namespace QuaraLia.Services;

/// <summary>
/// One line per hang-log record (the watchdog stamps the time in front): the event, its
/// durations, the seconds since the last resume from sleep when there was one, the app version
/// and the active context (tab / chat) the UI was showing.
/// </summary>
public static class UiHangRecordFormatter
{
    public static string FormatDeclared(UiHangDeclared d, double? secondsSinceResume, string appVersion, string? context) =>
        $"HANG {(d.IsInitial ? "DECLARED" : "ONGOING")} noHeartbeatFor={Seconds(d.Duration)} lastAck={d.LastAckUtc:HH:mm:ss.fff}Z"
        + Tail(secondsSinceResume, appVersion, context);

    public static string FormatRecovered(UiHangRecovered r, double? secondsSinceResume, string appVersion, string? context) =>
        $"HANG RECOVERED after={Seconds(r.Duration)}" + Tail(secondsSinceResume, appVersion, context);

    public static string FormatModalBlock(ModalBlockEvent e, string appVersion, string? context) =>
        $"MODAL {e.Phase.ToString().ToUpperInvariant()} disabledFor={Seconds(e.Duration)} appModal={(e.AppModalDeclared ? "yes" : "no")}"
        + Tail(null, appVersion, context);

    public static string FormatNonPumping(NonPumpingEvent e, int probeTimeoutMs, string appVersion, string? context) =>
        $"NONPUMPING {e.Phase.ToString().ToUpperInvariant()} for={Seconds(e.Duration)} probeTimeout={probeTimeoutMs}ms"
        + Tail(null, appVersion, context);

    public static string FormatStallDeclared(UiHangDeclared d, string appVersion, string? context) =>
        $"STALL {(d.IsInitial ? "DECLARED" : "ONGOING")} noHeartbeatFor={Millis(d.Duration)}" + Tail(null, appVersion, context);

    public static string FormatStallRecovered(UiHangRecovered r, string appVersion, string? context) =>
        $"STALL RECOVERED after={Millis(r.Duration)}" + Tail(null, appVersion, context);

    private static string Seconds(TimeSpan t) => t.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture) + "s";

    private static string Millis(TimeSpan t) => t.TotalMilliseconds.ToString("0", CultureInfo.InvariantCulture) + "ms";

    private static string Tail(double? secondsSinceResume, string appVersion, string? context) =>
        (secondsSinceResume is { } s ? " sinceResume=" + s.ToString("0", CultureInfo.InvariantCulture) + "s" : "")
        + " version=" + appVersion
        + (string.IsNullOrEmpty(context) ? "" : " context=" + context.Replace('\n', ' ').Replace('\r', ' '));
}
