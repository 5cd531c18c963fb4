/*
 * Contract for publishing RpcEnvelope messages to handlers added through Subscribe.
 */
using AlvaTo.Common.Ipc;

namespace AlvaTo.Common.Events;

public interface IEventBus
{
    Task PublishAsync(RpcEnvelope envelope, CancellationToken ct = default);
    IDisposable Subscribe(Func<RpcEnvelope, CancellationToken, Task> handler);
}
