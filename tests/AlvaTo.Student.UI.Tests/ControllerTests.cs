using System.Text.Json;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using AlvaTo.Student.UI.Lockdown;
using AlvaTo.Student.UI.Tray;
using Serilog;

namespace AlvaTo.Student.UI.Tests;

public class ControllerTests
{
    private static readonly ILogger Log = new LoggerConfiguration().CreateLogger();

    [Fact]
    public void Lockdown_overlay_shows_on_screen_lock_and_hides_on_unlock()
    {
        var pipe = new FakePipe();
        var overlay = new FakeOverlay();
        // The factory returns the same fake every time, so the show and close counts add up on one
        // object across both events.
        using var controller = new LockdownOverlayController(new LockdownOverlayState(), pipe, () => overlay, Log);
        controller.Start();

        pipe.Emit("screen.lock.changed", new { locked = true });
        Assert.Equal(1, overlay.Shown);
        pipe.Emit("screen.lock.changed", new { locked = false });
        Assert.Equal(1, overlay.Closed);
    }

    [Fact]
    public void Lockdown_overlay_ignores_screen_locks_the_filter_rejects()
    {
        var pipe = new FakePipe();
        var overlay = new FakeOverlay();
        // A filter that returns false drops the event before anything reaches the overlay, so
        // Shown stays at zero.
        using var controller = new LockdownOverlayController(new LockdownOverlayState(), pipe, () => overlay, Log,
            shouldApplyScreenLockEvent: _ => false);
        controller.Start();

        pipe.Emit("screen.lock.changed", new { locked = true });

        Assert.Equal(0, overlay.Shown);
    }

    [Fact]
    public void Mode_controller_uses_kiosk_for_proctoring_and_leaves_it_for_idle()
    {
        var tray = new TrayIconController();
        var window = new FakeMainWindow();
        var created = 0;
        // The counter on the factory shows when the main window is created. FocusTime must not
        // create it, and Proctoring must.
        using var controller = new UiModeController(new FakePipe(), tray, () => { created++; return window; }, new InlineDispatcher(), Log);

        controller.ApplyMode(UiMode.FocusTime);
        Assert.Equal(0, created);
        controller.ApplyMode(UiMode.Proctoring);
        Assert.Contains("EnterKiosk", window.Calls);
        controller.ApplyMode(UiMode.Idle);
        Assert.Equal("ExitKiosk", window.Calls[^1]);
        // Each ApplyMode writes one tray line in call order, FocusTime included, even though that
        // mode creates no window.
        Assert.Equal(["현재: 수업 중", "현재: 시험 감독", "현재: 대기"], tray.ModeLines);
    }

    [Fact]
    public async Task Desktop_guard_syncs_the_lease_and_applies_what_the_service_grants()
    {
        var lease = new DesktopGuardLease(true, "s1", 3);
        var pipe = new FakePipe { Reply = (_, _) => lease };
        var applied = new List<DesktopGuardLease>();
        var controller = new DesktopGuardController(pipe, l => { applied.Add(l); return true; }, Log,
            () => [new DesktopBlockedShortcut(0x5B, false, false, false, true, DateTimeOffset.UnixEpoch)]);

        await controller.RefreshAsync(CancellationToken.None);
        // The second refresh has to echo the session id and generation of the lease granted by the
        // first. Applied is true because the apply delegate returned true.
        await controller.RefreshAsync(CancellationToken.None);

        Assert.Equal("desktop.guard.sync", pipe.Sent[0].Method);
        var second = Assert.IsType<DesktopGuardSyncRequest>(pipe.Sent[1].Params);
        Assert.Equal(("s1", 3L, true), (second.SessionId, second.Generation, second.Applied));
        Assert.Single(second.Blocked!);
        Assert.Equal(lease, applied[^1]);
    }

    [Fact]
    public async Task Desktop_guard_releases_without_asking_when_the_pipe_is_down()
    {
        var pipe = new FakePipe { IsConnected = false };
        var applied = new List<DesktopGuardLease>();
        var controller = new DesktopGuardController(pipe, l => { applied.Add(l); return true; }, Log);

        // With the pipe down nothing is sent, and a disabled lease is still applied locally.
        await controller.RefreshAsync(CancellationToken.None);

        Assert.Empty(pipe.Sent);
        Assert.False(Assert.Single(applied).Enabled);
    }
}
