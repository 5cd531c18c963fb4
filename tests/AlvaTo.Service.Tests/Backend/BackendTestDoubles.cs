using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using AlvaTo.Common.Bridge;
using AlvaTo.Common.Ipc;
using AlvaTo.Service.Auth;
using AlvaTo.Service.Backend;
using AlvaTo.Service.Backend.Models;
using AlvaTo.Service.Ipc;

namespace AlvaTo.Service.Tests.Backend;

/// <summary>Stand-in socket: records what is emitted and lets a test raise inbound events.</summary>
internal sealed class FakeMediaSocket : IMediaServerSocket
{
    /// <summary>
    /// Handlers are keyed by event name, so a second Subscribe for the same event replaces the
    /// first. RaiseAsync on an event nobody subscribed to throws KeyNotFoundException.
    /// </summary>
    private readonly ConcurrentDictionary<string, Func<JsonElement, Task>> _handlers = new();
    public ConcurrentQueue<(string Event, string Payload)> Emitted { get; } = new();
    public bool IsConnected { get; private set; }
    public string NamespacePath => "/";
    public event EventHandler? Connected;
    public event EventHandler<string>? Disconnected;

    public Task ConnectAsync(CancellationToken ct) { IsConnected = true; Connected?.Invoke(this, EventArgs.Empty); return Task.CompletedTask; }
    public void Subscribe(string eventName, Func<JsonElement, Task> handler) => _handlers[eventName] = handler;
    public Task EmitAsync(string eventName, string payloadJson, CancellationToken ct) { Emitted.Enqueue((eventName, payloadJson)); return Task.CompletedTask; }
    public Task EmitBinaryAsync(string eventName, byte[] data, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Records the emit the same way EmitAsync does, then always acks with success and media client
    /// id "m1".
    /// </summary>
    public Task<JsonElement?> EmitWithAckAsync(string eventName, string payloadJson, TimeSpan timeout, CancellationToken ct)
    {
        Emitted.Enqueue((eventName, payloadJson));
        // Clone gives an element that no longer depends on the parsed document.
        return Task.FromResult<JsonElement?>(JsonDocument.Parse("""{"success":true,"mediaClientId":"m1"}""").RootElement.Clone());
    }
    /// <summary>
    /// Reports "client" as the disconnect reason.
    /// </summary>
    public Task DisconnectAsync(CancellationToken ct) { IsConnected = false; Disconnected?.Invoke(this, "client"); return Task.CompletedTask; }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;

    /// <summary>Delivers an inbound event as the media server would.</summary>
    public Task RaiseAsync(string eventName, string json) => _handlers[eventName](JsonDocument.Parse(json).RootElement.Clone());
}

/// <summary>REST stand-in whose active classroom and session program list the test sets.</summary>
internal sealed class FakeRestApiClient : IRestApiClient
{
    public ActiveClassroomResponse? Active { get; set; }
    public IReadOnlyList<ProctoringSessionProgram>? SessionPrograms { get; set; }
    public Task<ActiveClassroomResponse?> GetActiveClassroomAsync(string clientId, CancellationToken ct) => Task.FromResult(Active);
    public Task<IReadOnlyList<ProgramResponse>> GetProgramsAsync(CancellationToken ct) => Task.FromResult<IReadOnlyList<ProgramResponse>>([]);
    public Task<IReadOnlyList<ProgramconfigResponse>> GetProgramconfigsByGroupIdAsync(string groupId, CancellationToken ct) => Task.FromResult<IReadOnlyList<ProgramconfigResponse>>([]);
    public Task<IReadOnlyList<ProctoringSessionProgram>?> GetProctoringProgramsAsync(string sessionId, CancellationToken ct) => Task.FromResult(SessionPrograms);
}

/// <summary>Transport under the native proctoring channel: records every admitted event.</summary>
internal sealed class RecordingTransport : IProctoringEventChannel
{
    /// <summary>
    /// The channel is unbounded, so EmitProctoringAsync never waits for a reader. Events stay in
    /// send order until a test reads them.
    /// </summary>
    private readonly Channel<(string Event, JsonElement Payload)> _sent = Channel.CreateUnbounded<(string, JsonElement)>();
    public Task EmitProctoringAsync(string eventName, object payload, CancellationToken ct)
        => _sent.Writer.WriteAsync((eventName, JsonSerializer.SerializeToElement(payload)), ct).AsTask();

    /// <summary>The next sent event whose data.type is <paramref name="type"/> (or any, when null).</summary>
    public async Task<(string Event, JsonElement Payload)> NextAsync(string? type = null)
    {
        // The wait is capped at 5 s in all. When it runs out, ReadAsync throws
        // OperationCanceledException instead of hanging the test.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        while (true)
        {
            var sent = await _sent.Reader.ReadAsync(timeout.Token);
            // Non-matching events are consumed and dropped, not kept for a later call. A payload
            // whose "data" has no "type" throws here.
            if (type is null || (sent.Payload.TryGetProperty("data", out var d) && d.GetProperty("type").GetString() == type)) return sent;
        }
    }

    /// <summary>
    /// Does not wait: it returns false when nothing has been sent yet.
    /// </summary>
    public bool TryTake(out (string Event, JsonElement Payload) sent) => _sent.Reader.TryRead(out sent);
}

/// <summary>Local IPC stand-in that records broadcast methods.</summary>
internal sealed class RecordingIpcServer : ILocalIpcServer
{
    public ConcurrentQueue<RpcEnvelope> Broadcasts { get; } = new();
    public string PipeName => "backend-tests";
    public Task StartAsync(CancellationToken ct) => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;
    public void Register(string method, Func<RpcEnvelope, CancellationToken, Task<RpcEnvelope>> handler) { }
    public Task BroadcastEventAsync(RpcEnvelope evt, CancellationToken ct = default) { Broadcasts.Enqueue(evt); return Task.CompletedTask; }
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}

/// <summary>System time whose timers fire every 20 ms, so 5 s periodic loops tick at once.</summary>
internal sealed class FastTimerTimeProvider : TimeProvider
{
    /// <summary>
    /// Ignores the requested due time and period and uses 20 ms for both. A loop asking for 5 s
    /// therefore ticks roughly 250 times faster.
    /// </summary>
    public override ITimer CreateTimer(TimerCallback callback, object? state, TimeSpan dueTime, TimeSpan period)
        => System.CreateTimer(callback, state, TimeSpan.FromMilliseconds(20), TimeSpan.FromMilliseconds(20));
}

/// <summary>One proctoring session with its consent, settings and observation scopes.</summary>
internal sealed class ProctoringRig
{
    public ProctoringSessionContext Sessions { get; } = new();
    /// <summary>
    /// Camera analysis, mic analysis and behavior reporting are on, and sensor raw upload is off.
    /// </summary>
    public MutableConsentProvider Consent { get; } = new(new Consent(true, true, false, true));
    public ProctoringAnalysisSettings Settings { get; }
    public NativeObservationScopes Scopes { get; }
    public RecordingTransport Transport { get; } = new();
    public NativeProctoringEventChannel Channel { get; }

    public ProctoringRig(string state = "active")
    {
        Settings = new ProctoringAnalysisSettings(Sessions);
        Scopes = new NativeObservationScopes(Sessions, Consent, Settings);
        Channel = new NativeProctoringEventChannel(Transport, Sessions, () => Consent.Current, Scopes);
        // Session S1 for client c1 and group g1. The tests assert on these ids.
        Sessions.Update("S1", "c1", "g1", null, null, state, "test", DateTimeOffset.UtcNow);
    }
}

/// <summary>HttpListener on 127.0.0.1 with a free port; answers each request with the given reply.</summary>
internal sealed class LocalHttpServer : IDisposable
{
    private readonly HttpListener _listener = new();
    public ConcurrentQueue<(string Method, string Url, string? Authorization, string Body)> Requests { get; } = new();
    public Uri BaseUrl { get; }

    public LocalHttpServer(Func<string, (int Status, string Body)> reply)
    {
        // Port 0 lets the OS choose a free port. The probe is stopped so HttpListener can bind
        // that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The prefix ends in "/", which HttpListener requires.
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUrl.ToString());
        _listener.Start();
        // Serves requests one at a time on the thread pool until the listener closes.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once Dispose closes the listener, and that ends the loop.
                try { context = await _listener.GetContextAsync(); } catch { return; }
                using var reader = new StreamReader(context.Request.InputStream);
                var url = context.Request.Url!.PathAndQuery;
                // The request is recorded before the reply is sent. A test that has its response
                // back will find the request in Requests.
                Requests.Enqueue((context.Request.HttpMethod, url, context.Request.Headers["Authorization"], await reader.ReadToEndAsync()));
                // reply sees only path and query, e.g. "/api/x?y=1", never the host.
                var (status, body) = reply(url);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}

internal static class BackendTestData
{
    /// <summary>An unsigned LMS JWT for client c1 (the client reads claims only).</summary>
    public static string Token(string clientId = "c1")
    {
        // Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is
        // dropped. For example, 4 bytes give 8 characters ending "==", which become 6.
        static string Segment(string json) => Convert.ToBase64String(Encoding.UTF8.GetBytes(json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        // The $$ raw string interpolates {{clientId}} and keeps single braces literal. The third
        // segment is plain text, so only code that reads claims without checking a signature
        // accepts this token.
        return $"{Segment("""{"alg":"none"}""")}.{Segment($$"""{"clientId":"{{clientId}}","userRole":"student","schoolId":"sch1"}""")}.sig";
    }

    public static async Task<ITokenStore> TokensAsync(string? token = null)
    {
        var tokens = new InMemoryTokenStore();
        // With no token given, it stores the default c1 token.
        await tokens.SetAsync(token ?? Token(), CancellationToken.None);
        return tokens;
    }

    /// <summary>A started channel whose only endpoint gives <paramref name="socket"/>, once it is connected.</summary>
    public static async Task<MediaServerChannel> ConnectedChannelAsync(ITokenStore tokens, FakeMediaSocket socket)
    {
        var options = new MediaServerChannelOptions { BaseUrl = new Uri("http://127.0.0.1:9/") };
        // The socket factory ignores both arguments and always hands back the given fake.
        var channel = new MediaServerChannel(options, tokens, Serilog.Core.Logger.None, (_, _) => socket);
        await channel.StartAsync(CancellationToken.None);
        // Waits up to 5 s for the fake to report connected, because StartAsync alone is not relied
        // on for that.
        await WaitUntilAsync(() => channel.MediaSocket is { IsConnected: true });
        return channel;
    }

    public static async Task WaitUntilAsync(Func<bool> condition)
    {
        // Polls every 10 ms for up to 5 s, about 500 checks, then throws TimeoutException.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not reached");
            await Task.Delay(10);
        }
    }
}
