/*
 * Keeps a local desktop lock in step with a lease held by the service at the other end of the
 * pipe. Each RefreshAsync call sends the currently applied lease, plus any shortcuts collected by
 * takeBlocked, as a "desktop.guard.sync" command. It checks the reply against the connection's
 * handshake nonce and the optional canApply filter, then hands the accepted lease to apply. The
 * applied field remembers what was last enforced so the next request can echo it; a disconnect,
 * mismatch, rejection or error sends the Released lease to apply instead.
 */
using System.Text.Json;
using AlvaTo.Common.Ipc;
using Serilog;

namespace AlvaTo.Student.UI.Lockdown;

public sealed class DesktopGuardController : IDisposable
{
    /// <summary>
    /// Sentinel for "nothing enforced"; applied goes back to this instance whenever enforcement is
    /// dropped, so the next sync request reports the disabled state.
    /// </summary>
    private static readonly DesktopGuardLease Released = new(false, null, 0);
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);

    private readonly IPipeClient pipe;
    private readonly Func<DesktopGuardLease, bool> apply;
    private readonly ILogger logger;
    private readonly Func<IReadOnlyList<DesktopBlockedShortcut>>? takeBlocked;
    private readonly Func<string, bool>? canApply;
    private DesktopGuardLease applied;
    private int refreshing;
    private bool disposed;

    public DesktopGuardController(
        IPipeClient pipe,
        Func<DesktopGuardLease, bool> apply,
        ILogger logger,
        Func<IReadOnlyList<DesktopBlockedShortcut>>? takeBlocked = null,
        Func<string, bool>? canApply = null)
    {
        this.pipe = pipe;
        this.apply = apply;
        this.logger = logger;
        this.takeBlocked = takeBlocked;
        this.canApply = canApply;
        applied = Released;
    }

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        // Only one refresh runs at a time: a call that finds refreshing already at 1 returns at
        // once instead of queuing, and the finally block reopens the gate.
        if (disposed || Interlocked.Exchange(ref refreshing, 1) != 0) return;
        try
        {
            if (!pipe.IsConnected)
            {
                Release();
                return;
            }
            // The nonce is read before sending, so a reconnect during the await, which changes
            // HandshakeNonce, makes the reply count as stale.
            var nonce = pipe.HandshakeNonce;
            var request = new DesktopGuardSyncRequest(
                applied.SessionId,
                applied.Generation,
                applied.Enabled,
                takeBlocked?.Invoke());
            var command = pipe.SendCommandAsync<DesktopGuardLease>(
                "desktop.guard.sync",
                request,
                RequestTimeout,
                cancellationToken);
            // WaitAsync bounds the wait to the same 2 seconds even if the pipe does not honor its
            // own timeout; the resulting TimeoutException lands in the catch, which releases
            // enforcement.
            var lease = await command.WaitAsync(RequestTimeout, cancellationToken)
                .ConfigureAwait(true);
            // Dispose may have run during the await and already released, so the reply must not
            // re-apply anything.
            if (disposed) return;
            // Releases when the connection dropped or was re-established during the await, or when
            // an enabled lease has a blank session or is vetoed by canApply; a disabled lease
            // skips the session checks.
            if (!pipe.IsConnected ||
                string.IsNullOrEmpty(nonce) ||
                nonce != pipe.HandshakeNonce ||
                (lease.Enabled && (string.IsNullOrWhiteSpace(lease.SessionId) ||
                    canApply?.Invoke(lease.SessionId) == false)))
            {
                Release();
                return;
            }
            // A lease is kept only when apply reports success and the lease is enabled; for
            // example, a disabled reply is still passed to apply but leaves applied as Released.
            applied = apply(lease) && lease.Enabled ? lease : Released;
        }
        catch (Exception ex)
        {
            if (!disposed) Release();
            logger.Warning(
                "Desktop guard refresh released enforcement: {ErrorType}",
                ex.GetType().Name);
        }
        finally
        {
            Volatile.Write(ref refreshing, 0);
        }
    }

    private void Release()
    {
        applied = Released;
        apply(Released);
        // Draining the collector discards shortcuts recorded under the dropped lease, so they are
        // not reported with a later request.
        takeBlocked?.Invoke();
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        Release();
    }
}
