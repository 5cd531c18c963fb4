/*
 * Stands in for a face sensor with generated observations. StartAsync sets the running flag, and
 * every read of Latest then advances a tick counter and returns a new point, so reading has side
 * effects. The point has iris coordinates circling near the centre plus seeded jitter, and head
 * angles near zero. Before start or after StopAsync, Latest is null.
 */
namespace AlvaTo.Student.UI.Checkin.Sensors;

using Serilog;

/// <summary>
/// 실제 센서 자리에 시연용 관측을 흘려 보내는 대체 구현이다.
/// </summary>
public sealed class FakeFaceObservationPort : IFaceObservationPort
{
    private readonly Random _random;
    private readonly Serilog.ILogger _logger;

    private bool _running;
    private int _tick;

    /// <param name="logger">관측 대체 운행 기록용 로그 기록기.</param>
    /// <param name="seed">난수 고정값.</param>
    public FakeFaceObservationPort(Serilog.ILogger logger, int seed = 20260804)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<FakeFaceObservationPort>();
        // The same seed repeats the same jitter sequence from run to run.
        _random = new Random(seed);
    }

    /// <inheritdoc />
    public bool IsAvailable => true;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken ct)
    {
        // A repeated start does nothing, so the warning is logged once per run.
        if (_running)
        {
            return Task.CompletedTask;
        }

        _running = true;
        _logger.Warning("체크인: 얼굴 관측이 대체 구현으로 동작 중 — 실제 센서 아님");
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public FaceObservation? Latest
    {
        get
        {
            if (!_running)
            {
                return null;
            }

            _tick++;
            // Tick 1 gives 0.05 rad, and a full circle takes about 126 reads (2π/0.05). IrisX
            // therefore stays within 0.5 ± 0.084.
            double angle = _tick * 0.05;
            return new FaceObservation(
                IrisX: 0.5 + (0.08 * Math.Cos(angle)) + Jitter(scale: 0.004),
                IrisY: 0.5 + (0.08 * Math.Sin(angle)) + Jitter(scale: 0.004),
                YawDegrees: Jitter(scale: 1.5),
                PitchDegrees: Jitter(scale: 1.5));
        }
    }

    /// <inheritdoc />
    public Task StopAsync()
    {
        // The tick is not reset, so a restart continues the circle where it stopped.
        _running = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Maps NextDouble's [0, 1) onto [-scale, scale).
    /// </summary>
    private double Jitter(double scale) => ((_random.NextDouble() - 0.5) * 2) * scale;
}
