/*
 * Screen-share reply from check-in; Ready needs state "ready" and a started sender, and ignores
 * ReceiverVerified.
 */
namespace AlvaTo.Common.Checkin;

public sealed record CheckinScreenShareResult(
    string SessionId,
    string ClientId,
    string State,
    bool SenderStarted,
    bool ReceiverVerified)
{
    public bool Ready => State == "ready" && SenderStarted;
}
