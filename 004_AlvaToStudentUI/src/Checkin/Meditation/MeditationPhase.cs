/*
 * Lists the meditation step's phases, which are video, breathing and waiting.
 */
namespace AlvaTo.Student.UI.Checkin.Meditation;

public enum MeditationPhase
{
    Video,
    Breathing,
    Waiting,
}
