namespace AlvaTo.SignalRuntime.Sensors.Tier1;

/// <summary>What kind of remote-control signal a <see cref="RemoteControlDetectedRawEvent"/> reports.</summary>
public enum RemoteControlKind
{
    /// <summary>The desktop runs in a remote desktop session.</summary>
    RemoteDesktopSession,

    /// <summary>A known remote-control program is running.</summary>
    RemoteControlProcess,
}
