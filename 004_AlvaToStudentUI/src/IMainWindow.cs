/*
 * Abstracts the main window's visibility, activation, kiosk entry and exit, navigation, configured
 * source and check-in recovery flag.
 */
namespace AlvaTo.Student.UI;

public interface IMainWindow
{
    bool IsVisible { get; }
    void Show();
    void Hide();
    bool Activate();
    void EnterKiosk();
    void ExitKiosk();
    void NavigateTo(Uri target);
    void SetCheckinRecovery(bool recovering);
    Uri ConfiguredSource { get; }
}
