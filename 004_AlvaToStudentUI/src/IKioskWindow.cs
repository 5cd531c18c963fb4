/*
 * Abstracts the WPF window properties that kiosk mode changes, along with showing and activating
 * the window.
 */
using System.Windows;

namespace AlvaTo.Student.UI;

public interface IKioskWindow
{
    WindowStyle WindowStyle { get; set; }
    WindowState WindowState { get; set; }
    ResizeMode ResizeMode { get; set; }
    bool Topmost { get; set; }
    void ShowAndActivate();
}
