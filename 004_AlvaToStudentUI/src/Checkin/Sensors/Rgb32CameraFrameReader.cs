namespace AlvaTo.Student.UI.Checkin.Sensors;

using System.Runtime.InteropServices;
using Vortice.MediaFoundation;

/// <summary>
/// MFVideoFormat_RGB32 버퍼를 잠가 프레임 사본을 만드는 경계다.
/// UI 로 복사할 행만 노출해 장치 시작/중지 경로와 잠금 해제 짝을 분리한다.
/// </summary>
public static class Rgb32CameraFrameReader
{
    /// <summary>장치에서 한 프레임을 잠근 뒤 상하 자세를 맞춘 사본으로 옮긴다.</summary>
    /// <param name="buffer">MediaFoundation 이 건넨 잠금 대상 버퍼.</param>
    /// <param name="width">화소 열 수.</param>
    /// <param name="height">화소 행 수.</param>
    /// <param name="stride">행 간격 바이트 수.</param>
    /// <returns>읽은 프레임이다. 제한을 넘는 값이면 프레임을 버리도록 null 이다.</returns>
    public static CameraFrame? Read(IMFMediaBuffer buffer, int width, int height, int stride)
    {
        ArgumentNullException.ThrowIfNull(buffer);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);

        // 폭과 높이는 이미지 포맷 조회값이므로 메모리 크기 계산 때만 64비트로 올린다.
        var rowBytes = width * 4L;
        // A negative stride means bottom-up rows. Only its magnitude sets the buffer size.
        var strideBytes = Math.Abs((long)stride);
        // The last row needs only its pixel bytes, not a full stride. For example, 640×480 with
        // stride 2560 gives 2560×479 + 2560 = 1,228,800 bytes.
        var requiredBytes = strideBytes * (height - 1L) + rowBytes;
        if (strideBytes < rowBytes || requiredBytes > int.MaxValue)
        {
            return null;
        }

        // After locking, the current length is checked against the bound computed above before any
        // row is read.
        buffer.Lock(out IntPtr source, out int _, out int current);
        try
        {
            if (current < requiredBytes)
            {
                return null;
            }

            var rowLength = (int)rowBytes;
            var pixels = new byte[checked(rowLength * height)];
            // For bottom-up buffers, reading starts at the last row in memory and steps backward
            // by the negative stride, so the copy always comes out top-down.
            var firstRow = stride < 0 ? (int)(strideBytes * (height - 1L)) : 0;
            for (var y = 0; y < height; y++)
            {
                var origin = source + firstRow + (y * stride);
                Marshal.Copy(origin, pixels, y * rowLength, rowLength);
            }

            // The fourth byte of each RGB32 pixel is not treated as alpha, so it is forced opaque
            // for display.
            for (var pixel = 3; pixel < pixels.Length; pixel += 4)
            {
                pixels[pixel] = 255;
            }

            return new CameraFrame(pixels, width, height);
        }
        finally
        {
            // The buffer is unlocked on every exit path, including the early null return for a
            // short buffer.
            buffer.Unlock();
        }
    }
}
