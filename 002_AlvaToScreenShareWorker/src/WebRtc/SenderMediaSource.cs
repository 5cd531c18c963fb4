/*
 * Which local media, screen or camera, a sender transmits.
 */
namespace AlvaTo.ScreenShare.Worker.WebRtc;

public enum SenderMediaSource
{
    Screen = 0,
    Camera = 1
}
