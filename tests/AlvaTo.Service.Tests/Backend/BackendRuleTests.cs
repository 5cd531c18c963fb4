using AlvaTo.Common.Bridge;
using AlvaTo.Common.Events;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Backend.Models;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;

namespace AlvaTo.Service.Tests.Backend;

/// <summary>Rules the backend jobs rest on: endpoint safety, consent gates, cooldown, REST mapping.</summary>
public sealed class BackendRuleTests
{
    private static readonly Serilog.ILogger Log = Serilog.Core.Logger.None;

    /// <summary>
    /// Loopback, localhost, private IPv4 and IPv6 unique-local hosts are safe; public addresses and
    /// names are not.
    /// </summary>
    [Theory]
    [InlineData("http://127.0.0.1:3000", true)]
    [InlineData("http://localhost:3000", true)]
    [InlineData("https://192.168.0.10", true)]
    [InlineData("http://[fd00::1]:8080", true)]
    [InlineData("http://8.8.8.8", false)]
    [InlineData("https://media.example.com", false)]
    public void LocalForwarder_OnlyLocalAndPrivateHostsAreSafe(string url, bool safe)
    {
        // Every case parses; safety is decided separately.
        Assert.True(LocalForwarderEndpointPolicy.TryNormalizeBaseUrl(url, out var uri));
        Assert.Equal(safe, LocalForwarderEndpointPolicy.IsSafeLocalForwarderBaseUrl(uri));
    }

    [Fact]
    public void ChannelOptions_FromEnvironment_SortsSafeForwardersBeforeCloud_DropsPublicOnes()
    {
        // The public forwarder is dropped, and the media URL loses its path and query.
        var env = new Dictionary<string, string>
        {
            [MediaServerChannelOptions.MediaServerUrlEnvVar] = "https://media.example.com/socket.io?x=1",
            [MediaServerChannelOptions.LocalForwarderUrlsEnvVar] = "http://10.0.0.5:4000,http://8.8.8.8:4000",
            [MediaServerChannelOptions.WebLocalForwarderUrlEnvVar] = "http://127.0.0.1:4000",
        };

        var options = MediaServerChannelOptions.FromEnvironment(name => env.GetValueOrDefault(name));

        // Order: the web local forwarder, then the listed ones, then the cloud.
        Assert.Equal(["http://127.0.0.1:4000/", "http://10.0.0.5:4000/", "https://media.example.com/"],
            options.BaseUrls.Select(u => u.ToString()));
        Assert.Equal(new Uri("https://media.example.com/"), options.CloudBaseUrl);
    }

    [Fact]
    public void ChannelOptions_FromEnvironment_UnusableMediaUrl_FallsBackToDefault()
    {
        // Every variable reads as an ftp URL, which is unusable, so the default remains.
        var options = MediaServerChannelOptions.FromEnvironment(_ => "ftp://nope");

        Assert.Equal([MediaServerChannelOptions.DefaultBaseUrl], options.BaseUrls);
    }

    [Fact]
    public async Task SensorReporter_DropsFacesSeenWithoutCameraConsent()
    {
        var rig = new ProctoringRig();
        rig.Consent.Update(new Consent(CameraAnalysis: false, MicAnalysis: true, SensorRawUpload: false, BehaviorReporting: true));
        using var bus = new InProcessSensorBus();
        await using var reporter = new NativeProctoringSensorReporter(bus, rig.Channel, rig.Scopes, rig.Consent, Log);
        await reporter.StartAsync(CancellationToken.None);

        // Seen while camera consent was off; the short delay lets the bus deliver it before
        // consent changes.
        bus.Publish(new PresenceCheckEvent(DateTimeOffset.UtcNow, 2));
        await Task.Delay(5);
        rig.Consent.Update(new Consent(true, true, false, true));
        var granted = DateTimeOffset.UtcNow;
        bus.Publish(new PresenceCheckEvent(granted, 2));

        // The first payload sent carries the second event's timestamp, so the first event was
        // dropped, not held back.
        var (_, payload) = await rig.Transport.NextAsync("MULTIPLE_FACES");
        Assert.Equal(granted.ToUnixTimeMilliseconds(), payload.GetProperty("data").GetProperty("timestamp").GetInt64());
    }

    [Fact]
    public async Task EventChannel_RefusesBehaviourHeartbeatWithoutReportingConsent()
    {
        var rig = new ProctoringRig();
        // The heartbeat is tagged with this scope; consent to behaviour reporting is withdrawn
        // before it is sent.
        var scope = rig.Scopes.Capture()!;
        rig.Consent.Update(new Consent(true, true, false, BehaviorReporting: false));
        var heartbeat = rig.Scopes.Tag(new { messageType = "PROCTOR_HEARTBEAT", sessionId = "S1", clientId = "c1", data = new { type = "HEARTBEAT" } }, scope);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Channel.EmitProctoringAsync("proctoring:event", heartbeat, CancellationToken.None));

        Assert.Contains("heartbeat_not_current", error.Message);
        // The refusal happens before anything reaches the transport.
        Assert.False(rig.Transport.TryTake(out _));
    }

    [Fact]
    public async Task EventChannel_RefusesEventNamingAnotherSession()
    {
        var rig = new ProctoringRig();
        // Names session S2, which is not the rig's session.
        var other = new { messageType = "PROCTOR_VIOLATION", sessionId = "S2", clientId = "c1", data = new { type = "APP_BLOCKED" } };

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => rig.Channel.EmitProctoringAsync("proctoring:event", other, CancellationToken.None));

        Assert.Contains("session_mismatch", error.Message);
    }

    [Fact]
    public async Task ViolationReporter_RepeatWithinCooldown_IsSentOnce_AndOutsideProctoringModeNotAtAll()
    {
        var rig = new ProctoringRig();
        IEventBus events = new InProcessEventBus(Log);
        var reporter = new NativeProctoringViolationReporter(events, rig.Channel, rig.Sessions, Log, rig.Scopes);
        await reporter.StartAsync(CancellationToken.None);
        Task Blocked(string mode) => events.PublishAsync(
            "1".WithParams(RpcKind.Event, "tamper.process.blocked", new { processName = "cheat.exe", mode }));

        // Outside Proctoring mode the block is not reported; the two Proctoring repeats fall
        // within the cooldown.
        await Blocked("FocusTime");
        await Blocked("Proctoring");
        await Blocked("Proctoring");

        // Exactly one message: the first Proctoring block.
        Assert.True(rig.Transport.TryTake(out _));
        Assert.False(rig.Transport.TryTake(out _));
    }

    [Fact]
    public void RestProgramRows_JoinConfigsToPrograms_DroppingOrphans()
    {
        var pid = Guid.NewGuid();
        ProgramResponse[] programs = [new() { ProgramId = pid.ToString(), KorName = "게임", Web = "game.example", Windows = "game.exe" }];
        // The second config refers to a program not in the list, so it is dropped.
        ProgramconfigResponse[] configs =
        [
            new() { ProgramconfigId = Guid.NewGuid().ToString(), ProgramId = pid.ToString(), IsAllowed = false, DayMax = 5 },
            new() { ProgramconfigId = Guid.NewGuid().ToString(), ProgramId = Guid.NewGuid().ToString() },
        ];

        var (domainPrograms, domainConfigs) = ClassroomJoinCoordinator.ConvertToPolicyDomain(programs, configs);

        // KorName becomes the program's Alias.
        Assert.Equal("게임", Assert.Single(domainPrograms).Alias);
        var config = Assert.Single(domainConfigs);
        // The exe and web names come from the program, IsAllowed and DayMax from the config.
        Assert.Equal(("game.exe", "game.example", false, 5), (config.ExeName, config.WebpageName, config.IsAllowed, config.DayMax));
    }
}
