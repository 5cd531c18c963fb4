namespace AlvaTo.SignalRuntime.Sensors.Tier2;

/// <summary>
/// Thrown when Windows privacy settings refuse this app access to the microphone.
/// </summary>
public sealed class MicPermissionDeniedException : Exception
{
    /// <summary>Wraps the access error the audio stack reported.</summary>
    public MicPermissionDeniedException(Exception? innerException = null)
        : base("Microphone access is denied by Windows privacy settings.", innerException)
    {
    }
}
