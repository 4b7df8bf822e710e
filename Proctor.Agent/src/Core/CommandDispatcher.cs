using Proctor.Shared;

namespace Proctor.Agent.Core;

/// <summary>What the staff's heartbeat commands ask the session to do.</summary>
public interface IAgentActions
{
    Task RefetchConfigAsync(CancellationToken ct);
    Task LockAsync(CancellationToken ct);
    Task UnlockAsync(CancellationToken ct);
    Task UploadSecurityLogAsync(CancellationToken ct);
    Task EndSessionAsync(CancellationToken ct);
    Task ShutdownMachineAsync(CancellationToken ct);
    Task RestartAsync(CancellationToken ct);
}

// Walks the command list in order and does not re-raise a handler's failure, routing it to a
// callback instead. One unreachable subsystem - the filter, the firewall - must not throw through
// the heartbeat loop, which delivers commands; a command is an instruction, not a guarantee.
public static class CommandDispatcher
{
    public static async Task DispatchAsync(
        IReadOnlyList<AgentCommand> commands,
        IAgentActions actions,
        Action<AgentCommand, Exception>? onError,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(commands);
        ArgumentNullException.ThrowIfNull(actions);
        foreach (var command in commands)
        {
            // Cancellation is checked before each command, so commands after a cancel are never
            // started.
            ct.ThrowIfCancellationRequested();
            try
            {
                // An unknown kind completes without action, so a newer server's command does not
                // fail an older agent.
                await (command.Kind switch
                {
                    AgentCommandKind.RefetchConfig => actions.RefetchConfigAsync(ct),
                    AgentCommandKind.Lock => actions.LockAsync(ct),
                    AgentCommandKind.Unlock => actions.UnlockAsync(ct),
                    AgentCommandKind.UploadSecurityLog => actions.UploadSecurityLogAsync(ct),
                    AgentCommandKind.EndSession => actions.EndSessionAsync(ct),
                    AgentCommandKind.ShutdownMachine => actions.ShutdownMachineAsync(ct),
                    AgentCommandKind.Restart => actions.RestartAsync(ct),
                    _ => Task.CompletedTask
                });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The loop's own cancellation is re-raised so the heartbeat loop can stop; a
                // handler's timeout, like any other handler failure, goes to onError.
                throw;
            }
            catch (Exception e)
            {
                onError?.Invoke(command, e);
            }
        }
    }
}
