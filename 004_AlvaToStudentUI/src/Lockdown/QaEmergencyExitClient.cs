/*
 * Asks the service to lift the lock with a "qa.emergency-exit" command, waiting up to 20 seconds.
 * It throws unless the reply confirms with Ok, and errors from the send itself propagate to the
 * caller.
 */
using AlvaTo.Common.Ipc;

namespace AlvaTo.Student.UI.Lockdown;

internal static class QaEmergencyExitClient
{
    internal static async Task ExecuteAsync(IPipeClient pipe, CancellationToken ct)
    {
        var response = await pipe.SendCommandAsync<QaEmergencyExitResponse>(
                "qa.emergency-exit",
                new object(),
                TimeSpan.FromSeconds(20),
                ct).ConfigureAwait(false);
        if (response is null || !response.Ok)
            throw new InvalidOperationException(
                "Local emergency release was not confirmed.");
    }
}
