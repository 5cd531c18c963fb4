/*
 * Stands in for a microphone with a generated RMS level. After StartAsync, each read of CurrentRms
 * advances a tick and returns a sine-shaped baseline with small seeded noise. Before start or
 * after StopAsync, it returns 0.
 */
namespace AlvaTo.Student.UI.Checkin.Sensors;

using Serilog;

/// <summary>
/// 실제 마이크 대신 시연용 음량을 내보내는 대체 구현이다.
/// </summary>
public sealed class FakeVoiceLevelPort : IVoiceLevelPort
{
    private readonly Random _random;
    private readonly Serilog.ILogger _logger;

    private bool _running;
    private int _tick;

    /// <param name="logger">음량 대체 운행 기록용 로그 기록기.</param>
    /// <param name="seed">난수 고정값.</param>
    public FakeVoiceLevelPort(Serilog.ILogger logger, int seed = 20260804)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<FakeVoiceLevelPort>();
        _random = new Random(seed);
    }

    /// <inheritdoc />
    public bool IsAvailable => true;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct)
    {
        if (_running)
        {
            return Task.CompletedTask;
        }

        _running = true;
        _logger.Warning("체크인: 마이크 관측이 대체 구현으로 동작 중 — 실제 센서 아님");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public double CurrentRms
    {
        get
        {
            if (!_running)
            {
                return 0;
            }

            _tick++;
            // The baseline swings between 0.04 and 0.16 and repeats about every 18 reads
            // (2π/0.35).
            double baseline = 0.1 + (0.06 * Math.Sin(_tick * 0.35));
            // The noise is within ±0.01, and Math.Max keeps the result from going below zero.
            return Math.Max(0, baseline + ((_random.NextDouble() - 0.5) * 0.02));
        }
    }

    /// <inheritdoc />
    public Task StopAsync()
    {
        _running = false;
        return Task.CompletedTask;
    }
}
