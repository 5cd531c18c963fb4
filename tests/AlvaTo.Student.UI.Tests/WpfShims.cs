// Test-side stand-ins for the two WPF classes the linked logic names: the real ones need the
// WindowsDesktop runtime, which cannot load here. Also the System.ServiceProcess namespace, which the
// WindowsDesktop framework provides and MachineInstallCoordinator imports without using a type of it.
namespace AlvaTo.Student.UI.Tray
{
    /// <summary>Records the mode line UiModeController writes to the tray.</summary>
    public sealed class TrayIconController
    {
        public List<string> ModeLines { get; } = new();

        public void UpdateModeDisplay(string tooltip, string modeLine) => ModeLines.Add(modeLine);
    }
}

namespace AlvaTo.Student.UI.Checkin
{
    /// <summary>Only the static progress reset CheckinController falls back to.</summary>
    public static class CheckinWindow
    {
        public static void ClearSavedProgress()
        {
        }
    }
}

namespace System.ServiceProcess
{
    /// <summary>Only makes the namespace exist for the linked install files.</summary>
    internal static class NamespacePlaceholder
    {
    }
}
