/*
 * Serves one command and one reply per connection over a named pipe limited to the current Windows
 * user, executing each through AgentDispatcher. RunAsync creates a pipe instance per connection
 * and passes it to ServeAsync. A semaphore of eight slots caps concurrent instances, matching the
 * pipe's instance limit. ServeAsync reads one AgentCommand, executes it and writes the reply
 * within ten seconds, then disposes the pipe and returns its slot.
 */
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using HomeSecurity.Agent.Contracts;
using Microsoft.Data.Sqlite;

namespace HomeSecurity.Agent;

public sealed class PipeServer
{
    private readonly AgentDispatcher dispatcher;
    private readonly string? pipeName;

    public PipeServer(AgentDispatcher dispatcher, string? pipeName = null)
    {
        this.dispatcher = dispatcher;
        this.pipeName = pipeName;
    }

    public async Task RunAsync(CancellationToken stopping)
    {
        using var slots = new SemaphoreSlim(8);
        var clients = new List<Task>();
        try
        {
            while (!stopping.IsCancellationRequested)
            {
                // A slot is taken before each pipe is created; ServeAsync releases it, or the
                // catch below does when failure comes before the handoff.
                await slots.WaitAsync(stopping);
                NamedPipeServerStream? pipe = null;
                try
                {
                    var security = new PipeSecurity();
                    var user = WindowsIdentity.GetCurrent().User!;
                    // Inherited rules are dropped, network logons are denied and only the current
                    // user is allowed.
                    security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    security.SetOwner(user);
                    security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid, null), PipeAccessRights.FullControl, AccessControlType.Deny));
                    security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
                    pipe = NamedPipeServerStreamAcl.Create(
                        pipeName ?? AgentProtocol.PipeName,
                        PipeDirection.InOut,
                        8,
                        PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous,
                        0,
                        0,
                        security);
                    await pipe.WaitForConnectionAsync(stopping);
                    var connected = pipe;
                    // Clearing the local hands ownership to ServeAsync, so the catch can no longer
                    // dispose a connected pipe.
                    pipe = null;
                    // Finished client tasks are pruned so the list does not grow with every
                    // connection.
                    clients.RemoveAll(task => task.IsCompleted);
                    clients.Add(ServeAsync(connected, slots, stopping));
                }
                catch
                {
                    pipe?.Dispose();
                    slots.Release();
                    throw;
                }
                pipe = null;
            }
        }
        catch (OperationCanceledException) when (stopping.IsCancellationRequested)
        {
        }
        finally
        {
            // On shutdown or failure, waits for the in-flight clients, which see the same stopping
            // token.
            await Task.WhenAll(clients);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, SemaphoreSlim slots, CancellationToken stopping)
    {
        using (pipe)
        using (var deadline = CancellationTokenSource.CreateLinkedTokenSource(stopping))
        {
            // The ten seconds cover reading, dispatching and writing together.
            deadline.CancelAfter(TimeSpan.FromSeconds(10));
            // The listed exceptions end the connection silently; any other faults the client task,
            // which RunAsync awaits at shutdown.
            try
            {
                var command = await AgentProtocol.ReadAsync<AgentCommand>(pipe, deadline.Token);
                var reply = await dispatcher.ExecuteAsync(command, deadline.Token);
                await AgentProtocol.WriteAsync(pipe, reply, deadline.Token);
            }
            catch (Exception exception) when (exception is IOException or InvalidDataException or JsonException or OperationCanceledException or UnauthorizedAccessException or SqliteException)
            {
            }
            finally { slots.Release(); }
        }
    }
}
