using QuaraLia.Core.Services;
using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

public class UiHangRecordFormatterTests
{
    private static readonly DateTime Ack = new(2026, 12, 13, 10, 11, 12, 345, DateTimeKind.Utc);

    [Fact]
    public void A_declared_hang_carries_resume_gap_version_and_a_one_line_context()
    {
        Assert.Equal("HANG DECLARED noHeartbeatFor=5.0s lastAck=10:11:12.345Z sinceResume=12s version=1.2.3 context=Chat Tab",
            UiHangRecordFormatter.FormatDeclared(new UiHangDeclared(Ack, TimeSpan.FromSeconds(5), true), 12.4, "1.2.3", "Chat\nTab"));
        Assert.Equal("HANG ONGOING noHeartbeatFor=30.0s lastAck=10:11:12.345Z version=1.2.3",
            UiHangRecordFormatter.FormatDeclared(new UiHangDeclared(Ack, TimeSpan.FromSeconds(30), false), null, "1.2.3", ""));
    }

    [Fact]
    public void Stall_modal_and_non_pumping_records_name_their_phase_and_unit()
    {
        Assert.Equal("STALL RECOVERED after=250ms version=v",
            UiHangRecordFormatter.FormatStallRecovered(new UiHangRecovered(Ack, Ack, TimeSpan.FromMilliseconds(250.4)), "v", null));
        Assert.Equal("MODAL STILLBLOCKING disabledFor=3.0s appModal=yes version=v context=Settings",
            UiHangRecordFormatter.FormatModalBlock(new ModalBlockEvent(ModalBlockPhase.StillBlocking, Ack, TimeSpan.FromSeconds(3), true), "v", "Settings"));
        Assert.Equal("NONPUMPING INTERIOR for=2.5s probeTimeout=500ms version=v",
            UiHangRecordFormatter.FormatNonPumping(new NonPumpingEvent(NonPumpingPhase.Interior, Ack, TimeSpan.FromSeconds(2.5)), 500, "v", null));
    }
}
