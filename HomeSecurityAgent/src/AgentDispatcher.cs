/*
 * Executes agent commands one at a time so that each command id runs at most once. A request is
 * validated and fingerprinted, checked against the journal for a replay, recorded as executing,
 * run, and its reply stored. The semaphore covers the lookup, the insert and the completion, so
 * two requests with the same id cannot both pass the replay check.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using HomeSecurity.Agent.Contracts;
namespace HomeSecurity.Agent;
public sealed class AgentDispatcher
{
    public AgentDispatcher(AgentDatabase database){journal=database;serial=new SemaphoreSlim(1,1);}
    public async Task<AgentReply> ExecuteAsync(AgentCommand request,CancellationToken ct)
    {
        if(request.Version!=1||request.Id==Guid.Empty||!AgentProtocol.IsAllowed(request.Name,request.Args))return new(request.Id,"rejected","INVALID_COMMAND");
        // The hash covers the name and the raw argument text. A retry must therefore send
        // byte-identical args, because a change in whitespace or property order gives a new
        // fingerprint and an ID_CONFLICT.
        var fingerprint=Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{request.Name}\n{request.Args.GetRawText()}")));
        await serial.WaitAsync(ct);
        try
        {
            if(journal.Find(request.Id) is var (sameFingerprint,replay))return sameFingerprint==fingerprint?replay:new(request.Id,"rejected","ID_CONFLICT");
            // The deadline is checked only after the replay lookup, so a retry of an
            // already-journaled id still gets its stored reply once its deadline has passed. New
            // requests may expire at most one minute ahead.
            if(request.ExpiresAt<DateTimeOffset.UtcNow||request.ExpiresAt>DateTimeOffset.UtcNow.AddMinutes(1))return new(request.Id,"rejected","EXPIRED_OR_INVALID_DEADLINE");
            try{journal.Begin(request,fingerprint);}catch(JournalCapacityException){return new(request.Id,"rejected","JOURNAL_CAPACITY_REACHED");}
            AgentReply reply;
            try{
                // For command.status, a missing "id" property or a non-GUID value throws here and
                // ends up as EXECUTION_ERROR.
                reply=request.Name switch
                {
                    "agent.ping"=>new AgentReply(request.Id,"succeeded",Result:AgentProtocol.Element(new{agent=1,media="not_implemented"})),
                    "system.snapshot"=>new AgentReply(request.Id,"succeeded",Result:journal.Snapshot()),
                    "command.status"=>new AgentReply(request.Id,"succeeded",Result:AgentProtocol.Element(journal.Find(Guid.Parse(request.Args.GetProperty("id").GetString()!))?.Item2 ?? new AgentReply(Guid.Empty,"unknown","NOT_FOUND"))),
                    _=>new AgentReply(request.Id,"rejected","NOT_IMPLEMENTED")
                };
            }
            catch{reply=new(request.Id,"failed","EXECUTION_ERROR");}
            // Failures are journaled too, so a retry replays the same failure instead of running
            // the command again.
            journal.Complete(reply);return reply;
        }
        finally{serial.Release();}
    }
    private AgentDatabase journal;private readonly SemaphoreSlim serial;
}
