using System.Windows.Threading;

namespace AlvaTo.Student.UI.Bootstrap;

/// <summary>
/// WPF Dispatcher 기반 UI thread 디스패처 — UI 스레드(STA)에서 BeginInvoke 로 위임한다.
/// </summary>
public sealed class DispatcherUiDispatcher : IUiDispatcher
{
    private readonly Dispatcher _dispatcher;

    public DispatcherUiDispatcher(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
    }

    public void Post(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        // Asynchronous: returns before the action runs, and exceptions surface on the dispatcher
        // thread.
        _dispatcher.BeginInvoke(action);
    }
}
