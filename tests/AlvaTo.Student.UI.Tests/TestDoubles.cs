using System.Text.Json;
using AlvaTo.Common.Checkin;
using AlvaTo.Common.Ipc;
using AlvaTo.Student.UI.Bootstrap;
using AlvaTo.Student.UI.Checkin;
using AlvaTo.Student.UI.Lockdown;

namespace AlvaTo.Student.UI.Tests;

/// <summary>A connected pipe that records what is sent and delivers events on demand.</summary>
internal sealed class FakePipe : IPipeClient
{
    private readonly List<IObserver<RpcEnvelope>> _observers = new();
    /// <summary>
    /// Reply may return a JsonElement, which is deserialized with camel-case options, or the
    /// response object, which is cast directly.
    /// </summary>
    public Func<string, object?, object?> Reply { get; set; } = (_, _) => null;
    public List<(string Method, object? Params)> Sent { get; } = new();
    public bool IsConnected { get; set; } = true;
    public string HandshakeNonce { get; set; } = "nonce-1";

    public void Emit(string method, object payload)
    {
        // Events are built with the same camel-case options that command replies are read with.
        var envelope = RpcEnvelopeExtensions.WithParams("e", "event", method, payload, RpcEnvelopeExtensions.CamelCaseOptions);
        // Iterating a copy lets an observer unsubscribe inside OnNext without breaking the loop.
        foreach (var observer in _observers.ToArray()) observer.OnNext(envelope);
    }

    public Task ConnectAsync(TimeSpan connectTimeout, CancellationToken ct) => Task.CompletedTask;

    public Task<TResponse> SendCommandAsync<TResponse>(string method, object? parameters, TimeSpan timeout, CancellationToken ct)
    {
        // Commands and notifications share one list, so tests can check the order of everything
        // sent.
        Sent.Add((method, parameters));
        var reply = Reply(method, parameters);
        return Task.FromResult(reply is JsonElement json ? json.Deserialize<TResponse>(RpcEnvelopeExtensions.CamelCaseOptions)! : (TResponse)reply!);
    }

    public Task SendNotifyAsync(string method, object? parameters, CancellationToken ct)
    {
        Sent.Add((method, parameters));
        return Task.CompletedTask;
    }

    public IDisposable SubscribeEvents(IObserver<RpcEnvelope> observer)
    {
        _observers.Add(observer);
        return new Unsubscriber(() => _observers.Remove(observer));
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    private sealed class Unsubscriber(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}

internal sealed class InlineDispatcher : IUiDispatcher
{
    /// <summary>
    /// Actions run synchronously on the calling thread, so assertions right after a call already
    /// see its effects.
    /// </summary>
    public void Post(Action action) => action();
}

internal sealed class FakeOverlay : ILockdownOverlayView
{
    /// <summary>
    /// Public counters let tests assert how often each call happened.
    /// </summary>
    public int Shown;
    public int Closed;
    public void Show() => Shown++;
    public void CloseWithAnimation() => Closed++;
}

internal sealed class FakeMainWindow : IMainWindow
{
    public List<string> Calls { get; } = new();
    public bool IsVisible { get; private set; }
    /// <summary>
    /// The source stays fixed, so navigation can be checked against a known address.
    /// </summary>
    public Uri ConfiguredSource { get; } = new("https://student.example/");
    public void Show() { IsVisible = true; Calls.Add("Show"); }
    public void Hide() { IsVisible = false; Calls.Add("Hide"); }
    public bool Activate() => true;
    public void EnterKiosk() => Calls.Add("EnterKiosk");
    public void ExitKiosk() => Calls.Add("ExitKiosk");
    public void NavigateTo(Uri target) => Calls.Add("NavigateTo " + target);
    public void SetCheckinRecovery(bool recovering) => Calls.Add("Recovery " + recovering);
}

internal sealed class FakeCheckinWindow : ICheckinWindow
{
    public event EventHandler? CheckinCompleted;
    public event EventHandler? Closed;
    public string SessionId { get; private set; } = "";
    public string ClientId { get; private set; } = "";
    public string CameraPermissionState => "granted";
    public string MicrophonePermissionState => "granted";
    public bool ScreenShareSenderStarted => true;
    public CheckinSubmissionResult SubmissionResult { get; set; } = null!;
    public bool Shown;
    public bool ClosedByController;
    public void BindCheckin(IPipeClient pipe, string sessionId, string clientId) { SessionId = sessionId; ClientId = clientId; }
    public void ApplySensorConsentStatus(JsonElement status) { }
    public void SetCompletionRetry(Action retry) { }
    public void Show() => Shown = true;
    public bool Activate() => true;
    /// <summary>
    /// Closing by controller also raises Closed, so the controller's own close handling runs just
    /// as for any other close.
    /// </summary>
    public void CloseByController() { ClosedByController = true; Closed?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Tests call this to raise CheckinCompleted at the moment they choose.
    /// </summary>
    public void Complete() => CheckinCompleted?.Invoke(this, EventArgs.Empty);
}
