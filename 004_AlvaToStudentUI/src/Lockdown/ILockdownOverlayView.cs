/*
 * Shows the lockdown overlay and closes it with an animation.
 */
namespace AlvaTo.Student.UI.Lockdown;

public interface ILockdownOverlayView
{
    void Show();

    void CloseWithAnimation();
}
