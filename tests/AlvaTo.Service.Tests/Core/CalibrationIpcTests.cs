using System.Text.Json;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Ipc;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using AlvaTo.Student.UI.Checkin.Sensors;
using Serilog.Core;

namespace AlvaTo.Service.Tests.Core;

public sealed class CalibrationIpcTests
{
    [Fact]
    public async Task GazeCalibration_StartShowsTheFirstOfNineTargets_SamplesTrackingEveryTarget_CompleteTheAffineFit()
    {
        var ipc = new RecordingIpcServer();
        using var bus = new InProcessSensorBus();
        await new GazeCalibrationIpcHandlers(ipc, new PupilGazeCalibrationCoordinator(bus), Logger.None).StartAsync(default);
        var status = await ipc.CallAsync(GazeCalibrationIpcHandlers.StartMethod);
        Assert.Equal("awaitingtarget", status.Str("state"));
        Assert.Equal(0, status.Get("targetIndex").GetInt32());
        Assert.Equal(9, status.Get("targetCount").GetInt32());

        // Targets must be shown in order; index 3 while target 0 is awaited is an error.
        Assert.Equal("error", (await ipc.CallAsync(GazeCalibrationIpcHandlers.TargetShownMethod, new { targetIndex = 3 })).Kind);
        for (var target = 0; target < 9; target++)
        {
            status = await ipc.CallAsync(GazeCalibrationIpcHandlers.TargetShownMethod, new { targetIndex = target });
            Assert.Equal("collecting", status.Str("state"));
            // The pupil follows the target exactly: pupil = 0.5 + target / 2.
            var pupilX = 0.5 + status.Get("targetX").GetDouble() / 2;
            var pupilY = 0.5 + status.Get("targetY").GetDouble() / 2;
            // A pupil outside the camera frame is rejected.
            bus.Publish(new PupilGazeRawEvent(DateTimeOffset.UtcNow.AddMilliseconds(1), 2, pupilY));
            // Ten in-frame samples per target; the next TargetShown call expects "collecting", so
            // they must complete the current target.
            for (var i = 0; i < 10; i++)
                bus.Publish(new PupilGazeRawEvent(DateTimeOffset.UtcNow.AddMilliseconds(1), pupilX, pupilY));
        }

        status = await ipc.CallAsync(GazeCalibrationIpcHandlers.StatusMethod);
        Assert.Equal("completed", status.Str("state"));
        // The reply reads back in the student app's record.
        var progress = status.Params.Deserialize<GazeCalibrationProgress>(RpcEnvelopeExtensions.CamelCaseOptions)!;
        // One x = 2 sample per target gives 9 rejected. The pupil maps back exactly by target = 2
        // · (pupil − 0.5), so both errors stay under 0.01.
        Assert.Equal((true, true, 9), (progress.ValidationRootMeanSquareError < 0.01, progress.ValidationP95Error < 0.01, progress.RejectedSampleCount));
    }

    [Fact]
    public async Task HeadNeutral_StartThenFrontalPoses_ReachTheTargetWithTheNeutralPose()
    {
        var ipc = new RecordingIpcServer();
        using var bus = new InProcessSensorBus();
        var clock = new ManualClock(new DateTimeOffset(2025, 3, 1, 9, 0, 0, TimeSpan.Zero));
        // Only camera analysis is granted here, and that is enough to start.
        var consent = new MutableConsentProvider(new Consent(CameraAnalysis: true, false, false, false));
        var handlers = new HeadNeutralCalibrationIpcHandlers(ipc, bus, consent, new CalibrationCadenceSource(Logger.None), Logger.None, clock);
        await handlers.StartAsync(default);

        Assert.Equal("head_neutral_inactive", (await ipc.CallAsync("proctoring.head-neutral.status")).Str("code"));
        var started = await ipc.CallAsync("proctoring.head-neutral.start");
        Assert.Equal("in_progress", started.Str("outcome"));
        // Before any pose arrives, guidance reports face_missing.
        Assert.Equal("face_missing", started.Str("guidance"));

        // A turned pose does not count; then 30 frontal poses, 100 ms apart.
        clock.Now += TimeSpan.FromMilliseconds(50);
        // A 40° yaw is "turned" and is left out of the sample count.
        bus.Publish(new HeadPoseRawEvent(clock.Now, 40, 0));
        Assert.Equal("turned", (await ipc.CallAsync("proctoring.head-neutral.status")).Str("guidance"));
        for (var i = 0; i < 30; i++)
        {
            clock.Now += TimeSpan.FromMilliseconds(100);
            // Yaw alternates 2° and 4°, 15 samples each, while pitch stays at −5°.
            bus.Publish(new HeadPoseRawEvent(clock.Now, i % 2 == 0 ? 2 : 4, -5));
        }

        var status = await ipc.CallAsync("proctoring.head-neutral.status");
        Assert.Equal("target_reached", status.Str("outcome"));
        // Counts the 30 frontal poses; the turned pose is excluded.
        Assert.Equal(30, status.Get("sampleCount").GetInt32());
        // 15 samples at 2° and 15 at 4° give a neutral yaw of 3°.
        Assert.Equal(3, status.Get("result").GetProperty("neutralYawDegrees").GetDouble(), 6);
        Assert.Equal(-5, status.Get("result").GetProperty("neutralPitchDegrees").GetDouble(), 6);
        await handlers.StopAsync(default);
    }

    [Fact]
    public async Task HeadNeutral_Start_WithoutCameraConsent_IsRefused()
    {
        var ipc = new RecordingIpcServer();
        using var bus = new InProcessSensorBus();
        // Every other consent is granted; without camera consent, start is still refused.
        var consent = new MutableConsentProvider(new Consent(false, true, false, true));
        // No clock is passed here; this test never depends on time.
        var handlers = new HeadNeutralCalibrationIpcHandlers(ipc, bus, consent, new CalibrationCadenceSource(Logger.None), Logger.None);
        await handlers.StartAsync(default);

        Assert.Equal("camera_consent_required", (await ipc.CallAsync("proctoring.head-neutral.start")).Str("code"));
        await handlers.StopAsync(default);
    }
}
