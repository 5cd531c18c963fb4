/*
 * Reads a named environment value, and the result may be null.
 */
namespace AlvaTo.Student.UI.Tray;

public interface IEnvironmentProbe
{
    string? Read(string name);
}
