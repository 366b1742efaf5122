/*
 * Sends one command to a local agent over a named pipe and turns known failures into an AgentReply
 * instead of an exception. ExecuteAsync connects, checks that the pipe's owner is the current
 * Windows user, writes the command with a deadline, then reads one reply and checks its id and
 * status.
 */
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using HomeSecurity.Agent.Contracts;

namespace HomeSecurity.Agent.Client;
public sealed class AgentCommandClient
{
    /// <summary>
    /// Null means AgentProtocol.PipeName is used when connecting.
    /// </summary>
    private readonly string? pipeName;
    public AgentCommandClient(string? pipeName = null)
    {
        this.pipeName = pipeName;
    }

    /// <summary>
    /// A null owner fails, so an unreadable owner never passes the check.
    /// </summary>
    internal static bool IsExpectedOwner(IdentityReference? owner, SecurityIdentifier currentUser)
    {
        if (owner is null) return false;
        return owner.Equals(currentUser);
    }

    public async Task<AgentReply> ExecuteAsync(string name, JsonElement args, Guid? id = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        var commandId = id ?? Guid.NewGuid();
        // The default is five seconds, and it serves as both the local cancellation timer and the
        // deadline sent in the command.
        var budget = timeout ?? TimeSpan.FromSeconds(5);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            linked.CancelAfter(budget);
            using var pipe = new NamedPipeClientStream(".", this.pipeName ?? AgentProtocol.PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(linked.Token);
            using var identity = WindowsIdentity.GetCurrent();
            // The owner check runs after connecting but before any command bytes are written.
            if (identity.User is null || !IsExpectedOwner(pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier)), identity.User)) return new AgentReply(commandId, "rejected", "PIPE_ACCESS_DENIED");
            await AgentProtocol.WriteAsync(pipe, new AgentCommand(1, commandId, name, args, DateTimeOffset.UtcNow.Add(budget)), linked.Token);
            var reply = await AgentProtocol.ReadAsync<AgentReply>(pipe, linked.Token);
            // A reply carrying another id is not trusted, and its status is "unknown" because the
            // command may still have run.
            if (reply.Id != commandId) return new AgentReply(commandId, "unknown", "REPLY_ID_MISMATCH");
            return reply.Status is "succeeded" or "rejected" or "failed" or "unknown" ? reply : new AgentReply(commandId, "unknown", "INVALID_REPLY");
        }
        catch (OperationCanceledException)
        {
            // The caller's cancellation and the CancelAfter timeout both land here and can't be
            // told apart.
            return new AgentReply(commandId, "unknown", "TIMEOUT_OR_CANCELLED");
        }
        catch (IOException)
        {
            return new AgentReply(commandId, "unknown", "PIPE_UNAVAILABLE");
        }
        catch (InvalidDataException)
        {
            return new AgentReply(commandId, "unknown", "INVALID_REPLY");
        }
        catch (UnauthorizedAccessException)
        {
            return new AgentReply(commandId, "rejected", "PIPE_ACCESS_DENIED");
        }
        catch (JsonException)
        {
            return new AgentReply(commandId, "unknown", "INVALID_REPLY");
        }
    }
}
