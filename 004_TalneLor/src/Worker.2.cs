using TalneLor.Contracts;

namespace TalneLor;

public sealed partial class Worker
{
    // The management heartbeat and the remote commands come with their own issue.
    private Task SendManagementHeartbeatAsync(EngineActivationState activation, CancellationToken cancellationToken) => Task.CompletedTask;
}
