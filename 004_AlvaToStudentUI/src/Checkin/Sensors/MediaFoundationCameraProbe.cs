/*
 * Checks whether a camera exists and can be opened, without reading any frames. It starts Media
 * Foundation and enumerates the video capture sources. It activates only the first source and
 * shuts it down at once. No source gives NoDevice, and a successful activation gives Ready.
 * Failures that carry an HRESULT are classified by CameraErrorMapper, and any other exception
 * gives Unknown. Media Foundation is shut down in finally only when startup succeeded.
 */
namespace AlvaTo.Student.UI.Checkin.Sensors;

using System.Runtime.Versioning;
using Serilog;
using Vortice.MediaFoundation;

/// <summary>
/// Windows Media Foundation으로 첫 번째 카메라 장치를 열어 존재와 사용 가능 여부를 조사한다.
/// 실제 프레임 갱신 판정은 이 조사가 하지 않는다.
/// </summary>
[SupportedOSPlatform("windows6.1")]
public sealed class MediaFoundationCameraProbe : ICameraDeviceProbe
{
    private readonly Serilog.ILogger _logger;

    /// <param name="logger">체크인 전용 로그 기록기.</param>
    /// <exception cref="ArgumentNullException">로그 기록기가 없으면.</exception>
    public MediaFoundationCameraProbe(Serilog.ILogger logger)
    {
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger.ForContext<MediaFoundationCameraProbe>();
    }

    /// <inheritdoc />
    public DeviceAvailability Probe()
    {
        var started = false;
        try
        {
            MediaFactory.MFStartup(true).CheckError();
            // This flag is set only after CheckError passes. That way finally never calls
            // MFShutdown without a matching startup.
            started = true;

            using var activates = MediaFactory.MFEnumVideoDeviceSources();
            IMFActivate? first = null;
            foreach (var candidate in activates)
            {
                first = candidate;
                break;
            }

            if (first is null)
            {
                _logger.Information("체크인 카메라 조사: 장치 없음");
                return DeviceAvailability.NoDevice;
            }

            using var source = first.ActivateObject<IMFMediaSource>();
            // Shutting down the source right away releases the device, so the probe does not keep
            // the camera open.
            source.Shutdown();

            _logger.Information("체크인 카메라 조사: 사용 가능");
            return DeviceAvailability.Ready;
        }
        catch (SharpGen.Runtime.SharpGenException ex)
        {
            // The exception's HRESULT code alone decides which availability value is returned.
            var classified = CameraErrorMapper.FromHResult(ex.ResultCode.Code);
            _logger.Warning(
                "체크인 카메라 조사 실패 hr=0x{Hr:X8} → {Availability}",
                ex.ResultCode.Code,
                classified);
            return classified;
        }
        catch (Exception ex)
        {
            _logger.Warning(ex, "체크인 카메라 조사 중 예기치 못한 오류");
            return DeviceAvailability.Unknown;
        }
        finally
        {
            if (started)
            {
                try
                {
                    MediaFactory.MFShutdown().CheckError();
                }
                catch (Exception ex)
                {
                    // A shutdown failure is logged at Debug level and swallowed, so it cannot
                    // replace the probe result already returned.
                    _logger.Debug(ex, "MFShutdown 실패(무시)");
                }
            }
        }
    }
}
