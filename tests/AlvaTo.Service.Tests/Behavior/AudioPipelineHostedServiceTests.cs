using AlvaTo.Common.Bridge;
using AlvaTo.Service.Backend;
using AlvaTo.Service.BehaviorEngine;
using AlvaTo.SignalRuntime.Core;
using AlvaTo.SignalRuntime.Sensors.Tier2;
using Serilog.Core;

// The pipeline is marked for Windows; its consent branch is plain code that runs anywhere.
#pragma warning disable CA1416

namespace AlvaTo.Service.Tests.Behavior;

public sealed class AudioPipelineHostedServiceTests
{
    private static async Task<(FakeAudioFrameProducer Producer, List<RawEvent> Events)> StartWith(bool micAnalysis, bool restart = false)
    {
        var producer = new FakeAudioFrameProducer();
        var events = new List<RawEvent>();
        // The bus is disposed when StartWith returns, after the pipeline has stopped. events keeps
        // everything that was published.
        using var bus = new InProcessSensorBus();
        bus.Events.Subscribe(events.Add);
        var consent = new MutableConsentProvider(new Consent(CameraAnalysis: true, MicAnalysis: micAnalysis, SensorRawUpload: true, BehaviorReporting: true));
        var pipeline = new AudioPipelineHostedService(
            bus, new ConsentGate(consent.AsProvider()), new AudioAnalyzerSensor(() => producer, Logger.None), Logger.None);

        await pipeline.StartAsync(CancellationToken.None);
        // A stop and a second start before the chunk show whether the restart subscribes the
        // producer twice.
        if (restart)
        {
            await pipeline.StopAsync(CancellationToken.None);
            await pipeline.StartAsync(CancellationToken.None);
        }

        // Samples at half full scale: 16384 / 32768 = 0.5 each, so the RMS is sqrt((0.5² + 0.5²) /
        // 2) = 0.5.
        producer.Raise(new AudioChunk([16384, -16384], 16000));
        // Stopping here is why the tests expect the producer to be no longer started.
        await pipeline.StopAsync(CancellationToken.None);
        return (producer, events);
    }

    [Fact]
    public async Task Consent_without_mic_analysis_keeps_the_microphone_stopped()
    {
        var (producer, events) = await StartWith(micAnalysis: false);

        Assert.Equal(0, producer.StartCount);
        Assert.Empty(events);
    }

    [Fact]
    public async Task Consent_with_mic_analysis_starts_the_microphone_and_feeds_the_sensor_bus()
    {
        var (producer, events) = await StartWith(micAnalysis: true);

        Assert.Equal(1, producer.StartCount);
        Assert.False(producer.IsStarted);
        Assert.Equal(0.5, Assert.IsType<VoiceActivityRawEvent>(Assert.Single(events)).Rms, 3);
    }

    [Fact]
    public async Task A_start_after_a_stop_puts_each_chunk_on_the_sensor_bus_once()
    {
        var (producer, events) = await StartWith(micAnalysis: true, restart: true);

        Assert.Equal(2, producer.StartCount);
        // Two starts, yet one chunk yields one event.
        Assert.Single(events);
    }
}
