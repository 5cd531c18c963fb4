using System;
using System.Threading;
using System.Threading.Tasks;
using AlvaTo.ScreenShare.Worker.Encoding.OpenH264;
using Serilog;
using Vortice.Direct3D11;

namespace AlvaTo.ScreenShare.Worker.Encoding.MediaFoundation;

/// <summary>
/// 인코더 static factory — OpenH264, HW MFT (NVENC/QSV/AMF), SW MFT 중 사용 가능한 인코더를 선택.
///
/// 흐름 (<see cref="CreateAndStartAsync"/>):
/// 1. OpenH264 비활성 환경변수가 없으면 OpenH264 시도.
/// 2. SW 강제 옵션 (env / 인자) 이 없으면 HW MFT 시도.
/// 3. 최종 폴백으로 SW MFT (msh264enc).
///
/// Worker 본체는 이 factory 가 반환한 <see cref="IVideoEncoder"/> 만 사용 (HW/SW 차이 무관).
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows10.0.19041.0")]
public static class H264EncoderFactory
{
    /// <summary>SW 강제 환경변수.</summary>
    public const string ForceSoftwareEnvVar = "ALVATO_SCREENSHARE_FORCE_SW_ENCODER";

    /// <summary>
    /// OpenH264 비활성화 환경변수.
    /// 1 이면 OpenH264 시도 자체 스킵 → HW MFT → SW MFT 순으로.
    /// </summary>
    public const string DisableOpenH264EnvVar = "ALVATO_SCREENSHARE_DISABLE_OPENH264";

    /// <summary>지정한 layer 의 MFT 인코더 생성. 호출자가 <see cref="IVideoEncoder.StartAsync"/> 호출.</summary>
    public static IVideoEncoder Create(
        ID3D11Device device, SimulcastLayerSpec layer, ILogger logger, bool forceSoftware = false)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(logger);

        // Only the software-forcing switch matters here; the OpenH264 disable variable is not
        // read, because this synchronous path never tries OpenH264 at all.
        bool forceSw = IsForceSoftware(forceSoftware);
        // 동기 factory 에서는 OpenH264 를 시도하지 않고 HW/SW MFT 만 생성한다.
        // OpenH264 는 <see cref="CreateAndStartAsync"/> 에서만 시도.
        return new H264Encoder(device, layer, logger, !forceSw);
    }

    /// <summary>
    /// OpenH264 우선 정책의 비동기 진입점 — 생성과 Start 를 함께 수행. 실패 종류별 폴백 사다리:
    /// 1. OpenH264 시도 (env DisableOpenH264 !=1) — Start 실패 시 로그 + MFT 폴백.
    /// 2. HW MFT 시도 (SW 강제 아님) — Start 실패 시 SW MFT 폴백.
    /// 3. SW MFT (msh264enc) — 최종 폴백.
    /// </summary>
    public static async Task<IVideoEncoder> CreateAndStartAsync(
        ID3D11Device device, SimulcastLayerSpec layer, ILogger logger, CancellationToken ct, bool forceSoftware = false)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(layer);
        ArgumentNullException.ThrowIfNull(logger);

        // The variables are read on every call, so a change in the process environment takes
        // effect on the next encoder creation. Only the exact string "1" counts; "true" or " 1"
        // leave the flag off.
        bool envForceSw = string.Equals(
            Environment.GetEnvironmentVariable(ForceSoftwareEnvVar), "1", StringComparison.Ordinal);
        bool disableOpenH264 = string.Equals(
            Environment.GetEnvironmentVariable(DisableOpenH264EnvVar), "1", StringComparison.Ordinal);

        // The argument and the environment variable are ORed. Either one skips the HW MFT step,
        // but neither one skips OpenH264.
        bool forceSw = forceSoftware || envForceSw;

        // OpenH264 (1차) — DISABLE 환경변수 없으면 시도. Start 실패 시 HW/SW MFT 폴백.
        if (!disableOpenH264)
        {
            // The encoder is declared before the try so that a failure in StartAsync can still
            // dispose an instance that was constructed but never started.
            OpenH264VideoEncoder? openH264Encoder = null;
            try
            {
                openH264Encoder = new OpenH264VideoEncoder(device, layer, logger);
                await openH264Encoder.StartAsync(ct).ConfigureAwait(false);
                logger.Information(
                    "H.264 OpenH264 encoder 선택 layer={Rid}", layer.Rid);
                return openH264Encoder;
            }
            catch (Exception ex)
            {
                logger.Warning(ex,
                    "OpenH264 encoder Start 실패 — MFT 로 폴백 layer={Rid}", layer.Rid);
                // The reference is still null if the constructor itself threw, and in that case
                // there is nothing to dispose.
                if (openH264Encoder != null)
                {
                    // A dispose failure is swallowed so the ladder continues to the next encoder
                    // and the Start exception stays the logged cause.
                    try { await openH264Encoder.DisposeAsync().ConfigureAwait(false); }
                    catch { /* cleanup 실패는 무시 — Start 실패가 root cause */ }
                }
            }
        }

        // HW MFT (2차).
        if (!forceSw)
        {
            H264Encoder? hwEncoder = null;
            try
            {
                hwEncoder = new H264Encoder(device, layer, logger, preferHardware: true);
                await hwEncoder.StartAsync(ct).ConfigureAwait(false);
                logger.Information(
                    "H.264 HW encoder 선택 layer={Rid}", layer.Rid);
                return hwEncoder;
            }
            catch (Exception ex)
            {
                logger.Warning(ex,
                    "HW H.264 encoder Start 실패 — SW 폴백 layer={Rid}", layer.Rid);
                if (hwEncoder != null)
                {
                    try { await hwEncoder.DisposeAsync().ConfigureAwait(false); }
                    catch { /* cleanup 실패 무시 */ }
                }
            }
        }

        // SW MFT (3차 — 최종 폴백).
        var swEncoder = new H264Encoder(device, layer, logger, preferHardware: false);
        // The last rung has no catch. If the SW MFT fails to start, the exception reaches the
        // caller and no encoder is returned. Cancellation through ct surfaces here only; on the
        // earlier rungs it is caught and only moves the ladder to the next encoder.
        await swEncoder.StartAsync(ct).ConfigureAwait(false);
        logger.Information(
            "H.264 SW MFT encoder 선택 (final fallback) layer={Rid} forceSw={ForceSw} envForceSw={EnvForceSw} disableOpenH264={DisOH}",
            layer.Rid, forceSw, envForceSw, disableOpenH264);
        return swEncoder;
    }

    /// <summary>SW 강제 여부 (인자 OR 환경변수).</summary>
    internal static bool IsForceSoftware(bool forceSoftware)
    {
        bool envForceSw = string.Equals(
            Environment.GetEnvironmentVariable(ForceSoftwareEnvVar), "1", StringComparison.Ordinal);
        return forceSoftware || envForceSw;
    }
}
