namespace AlvaTo.Service.Ipc;

/// <summary>Limits of one head-neutral measurement.</summary>
public static class HeadNeutralCalibrationPolicy
{
    /// <summary>A measurement that has not collected its samples by then ends as a timeout.</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>Frontal poses needed for a result.</summary>
    public const int TargetSampleCount = 30;

    /// <summary>Yaw or pitch further from straight ahead than this counts as turned, in degrees.</summary>
    public const double MaximumFrontalDegrees = 20;

    /// <summary>Without a pose for this long the face counts as missing.</summary>
    public static readonly TimeSpan FaceMissingAfter = TimeSpan.FromSeconds(1);
}
