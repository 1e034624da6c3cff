using QuaraLia.Core.Mesh;
using QuaraLia.Core.Models;
using QuaraLia.Services;
using Xunit;

namespace QuaraLia.Tests.DesktopLogic;

// HeadlessAdminViewModel builds the service over the runtime controller (whose RunEnrollCodeAsync runs
// `quaralia-headless enroll <code>`) and the cloud mint; the auth-change handler and "add a machine" use it.
public class MachineEnrollmentServiceTests
{
    private static MachineEnrollmentService Service(string? enrolledAs, string? profile, Func<CancellationToken, Task<(bool, string?, string?)>> mint,
        Func<string, CancellationToken, Task<(bool, string)>>? runEnroll = null, bool signedIn = true)
        => new(null!, null, () => signedIn, () => profile,
            () => enrolledAs is null ? null : new RelayEnrollment { ProfileId = enrolledAs }, mint,
            runEnroll ?? ((_, _) => Task.FromResult((true, ""))), (_, _) => { });

    private static Task<(bool, string?, string?)> Minted(string? code) => Task.FromResult<(bool, string?, string?)>((true, code, null));

    [Fact]
    public async Task Signing_in_as_another_profile_mints_a_code_and_enrolls_this_machine_through_the_headless_exe()
    {
        var ran = new List<string>();
        var lifecycle = Lifecycles.Probe(healthy: true, exeFound: true, enrollSpawn: (exe, code, _) =>
        {
            ran.Add(Path.GetFileName(exe) + " enroll " + code);
            return Task.FromResult((true, "enrolled\n"));
        });
        await using var controller = new HeadlessRuntimeController(lifecycle, new AppSettings(), _ => { }, _ => { });
        var service = new MachineEnrollmentService(controller, null, () => true, () => "profile-b",
            () => new RelayEnrollment { ProfileId = "profile-a" }, _ => Minted("PAIR-1234"), log: (_, _) => { });

        var result = await service.EnsureEnrolledAsync(CancellationToken.None);

        Assert.Equal(MachineEnrollmentOutcome.Enrolled, result.Outcome);
        Assert.Equal(new[] { "quaralia-headless.exe enroll PAIR-1234" }, ran);
    }

    [Theory]
    [InlineData(false, "p1", "p1", MachineEnrollmentOutcome.NotAuthenticated, false)]
    [InlineData(true, "p1", "p1", MachineEnrollmentOutcome.AlreadyEnrolled, false)]
    [InlineData(true, null, "p1", MachineEnrollmentOutcome.Enrolled, true)]
    [InlineData(true, "p1", null, MachineEnrollmentOutcome.Enrolled, true)] // unreadable profile counts as a mismatch
    public async Task Only_an_enrollment_bound_to_the_signed_in_profile_is_kept(bool signedIn, string? enrolledAs, string? profile,
        MachineEnrollmentOutcome outcome, bool minted)
    {
        int mints = 0;
        var service = Service(enrolledAs, profile, _ => { mints++; return Minted("C"); }, signedIn: signedIn);

        Assert.Equal(outcome, (await service.EnsureEnrolledAsync(CancellationToken.None)).Outcome);
        Assert.Equal(minted ? 1 : 0, mints);
    }

    [Fact]
    public async Task A_blank_code_never_reaches_enroll_and_failures_carry_a_readable_detail()
    {
        bool enrolled = false;
        var blank = Service(null, "p", _ => Minted("  "), (_, _) => { enrolled = true; return Task.FromResult((true, "")); });
        Assert.Equal(MachineEnrollmentResult.Failed("Could not mint a pairing code: unknown error"), await blank.EnsureEnrolledAsync(default));
        Assert.False(enrolled);

        var silent = Service(null, "p", _ => Minted("C"), (_, _) => Task.FromResult((false, " \n")));
        Assert.Equal("headless enroll did not succeed", (await silent.EnsureEnrolledAsync(default)).Detail);

        var throwing = Service(null, "p", _ => throw new HttpRequestException("offline"));
        Assert.Equal(MachineEnrollmentResult.Failed("offline"), await throwing.EnsureEnrolledAsync(default));
    }

    [Theory]
    [InlineData(true, true, 1, null)]
    [InlineData(true, false, 0, null)]
    [InlineData(false, true, 0, "no route")]
    public async Task Auth_change_restarts_a_running_host_only_after_an_enroll_and_shows_a_failure(bool enrollOk, bool hostRunning,
        int restarts, string? shown)
    {
        var service = Service("old", "new", _ => Minted("C"), (_, _) => Task.FromResult((enrollOk, "no route")));
        int restarted = 0;
        string? window = null;

        await service.HandleAuthChangedAsync(() => hostRunning, _ => { restarted++; return Task.CompletedTask; }, d => window = d, default);

        Assert.Equal(restarts, restarted);
        Assert.Equal(shown, window);
    }

    [Fact]
    public async Task While_one_cascade_runs_the_others_step_aside_and_the_guard_is_released_after()
    {
        var gate = new TaskCompletionSource<(bool, string?, string?)>();
        var service = Service(null, "p", _ => gate.Task);

        var first = service.EnsureEnrolledExclusiveAsync(default);
        Assert.Null(await service.EnsureEnrolledExclusiveAsync(default));
        Assert.Equal((false, null, null, true), await service.MintForAnotherMachineAsync(default));
        gate.SetResult((true, "C", null));
        Assert.Equal(MachineEnrollmentOutcome.Enrolled, (await first)!.Value.Outcome);

        Assert.Equal((true, "C", null, false), await service.MintForAnotherMachineAsync(default));
        Assert.Equal((false, null, "Sign in to the cloud first", false),
            await Service(null, "p", _ => Minted("C"), signedIn: false).MintForAnotherMachineAsync(default));
    }
}
