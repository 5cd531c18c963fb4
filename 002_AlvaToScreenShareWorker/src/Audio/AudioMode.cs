/*
 * Names the audio source to capture; None means no audio.
 */
namespace AlvaTo.ScreenShare.Worker.Audio;

public enum AudioMode
{
    None = 0,
    Microphone = 1,
    SystemLoopback = 2
}
