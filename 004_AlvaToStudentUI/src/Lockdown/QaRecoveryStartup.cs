/*
 * Retries until the service reports recovery preparation as ready, using a new pipe for each
 * attempt. An attempt connects, sends "qa.recovery.prepare" and returns on a Ready reply. A reply
 * that is not ready triggers "qa.recovery.restart" before the pipe is disposed, and the loop then
 * waits 250 ms. Transient transport failures are swallowed and retried, while cancellation of ct
 * or any other exception ends the method.
 */
using System.IO;
using AlvaTo.Common.Ipc;

namespace AlvaTo.Student.UI.Lockdown;

internal static class QaRecoveryStartup
{
    internal static async Task PrepareAsync(
        Func<IPipeClient> createPipe, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(createPipe);
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            await using (var pipe = createPipe())
            {
                var prepared = false;
                try
                {
                    await pipe.ConnectAsync(TimeSpan.FromSeconds(2), ct)
                        .ConfigureAwait(false);
                    // A null reply throws InvalidDataException, which the transient filter does
                    // not match, so it escapes the retry loop.
                    var response =
                        await pipe.SendCommandAsync<QaRecoveryPreparation>(
                                "qa.recovery.prepare",
                                new object(),
                                TimeSpan.FromSeconds(5), ct)
                            .ConfigureAwait(false) ??
                        throw new InvalidDataException(
                            "Missing recovery preparation reply.");
                    if (response.Ready) return;
                    // Set only after a not-ready reply; a failed connect or send skips the
                    // restart.
                    prepared = true;
                }
                catch (Exception exception) when (
                    IsTransientTransportFailure(exception, ct)) { }
                if (prepared)
                {
                    ct.ThrowIfCancellationRequested();
                    try
                    {
                        // The restart reply is ignored; the next iteration asks again whether
                        // preparation is ready.
                        await pipe.SendCommandAsync<QaRecoveryPreparation>(
                                "qa.recovery.restart",
                                new object(),
                                TimeSpan.FromSeconds(5), ct)
                            .ConfigureAwait(false);
                    }
                    catch (Exception exception) when (
                        IsTransientTransportFailure(exception, ct)) { }
                }
            }
            await Task.Delay(TimeSpan.FromMilliseconds(250), ct)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// An OperationCanceledException counts as transient only when ct was not cancelled, such as a
    /// per-command timeout; a peer answering method_not_found is retried as well.
    /// </summary>
    private static bool IsTransientTransportFailure(
        Exception exception, CancellationToken ct) =>
        exception is IOException or TimeoutException or InvalidOperationException ||
        exception is OperationCanceledException && !ct.IsCancellationRequested ||
        exception is RpcErrorException { ErrorCode: "method_not_found" };
}
