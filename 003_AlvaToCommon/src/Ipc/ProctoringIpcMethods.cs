/*
 * Method names for proctoring check-in, navigation and head-neutral calibration messages, all
 * sharing the "proctoring." prefix.
 */
namespace AlvaTo.Common.Ipc;

public static class ProctoringIpcMethods
{
    public const string CheckinConsentConfirm = "proctoring.checkin.consent.confirm";
    /// <summary>
    /// This differs from CheckinConsentConfirm only by the trailing "ed", so check which one a call
    /// needs.
    /// </summary>
    public const string CheckinConsentConfirmed = "proctoring.checkin.consent.confirmed";
    public const string CheckinStatus = "proctoring.checkin.status";
    public const string CheckinSubmit = "proctoring.checkin.submit";
    public const string CheckinScreenShareStart = "proctoring.checkin.screenshare.start";
    public const string CheckinScreenShareStatus = "proctoring.checkin.screenshare.status";
    public const string WebNavigationBlocked = "proctoring.webNavigationBlocked";
    /// <summary>Native head-neutral calibration pipeline stage.</summary>
    public const string HeadNeutralStart = "proctoring.head-neutral.start";
    /// <summary>
    /// Head-neutral names use a hyphenated segment, unlike camelCase "webNavigationBlocked", so
    /// copy them exactly.
    /// </summary>
    public const string HeadNeutralStatus = "proctoring.head-neutral.status";
    public const string HeadNeutralStop = "proctoring.head-neutral.stop";
    public const string CheckinCompleted = "proctoring.checkin.completed";
}
