using System.Runtime.InteropServices;

namespace AlvaTo.Student.UI.Checkin;

/// <summary>Counts display monitors with GetSystemMetrics(SM_CMONITORS).</summary>
public sealed class Win32MonitorCountSource : IMonitorCountSource
{
    private const int SmCMonitors = 80;

    public int GetMonitorCount() => GetSystemMetrics(SmCMonitors);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);
}
