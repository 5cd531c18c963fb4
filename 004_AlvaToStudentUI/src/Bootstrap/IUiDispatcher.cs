/*
 * Lets callers post an action to the user interface dispatcher through a seam that can be swapped
 * out.
 */
namespace AlvaTo.Student.UI.Bootstrap;

public interface IUiDispatcher
{
    void Post(Action action);
}
