using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;

namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Names the input device that check-in measurements are bound to: the endpoint id of the default
/// communications microphone, the one <see cref="WasapiAudioFrameProducer"/> opens.
/// </summary>
public static class CheckinInputDeviceBinding
{
    /// <summary>Binding reported when no microphone can be resolved.</summary>
    public const string None = "none";

    /// <summary>The current binding; <see cref="None"/> off Windows or without a microphone.</summary>
    public static string GetCurrent()
    {
        if (!OperatingSystem.IsWindows()) return None;
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Communications).ID;
        }
        catch (COMException)
        {
            return None;
        }
    }
}
