/*
 * Runs the Windows agent. The first argument selects the crash harness, a drive command, or the
 * agent itself, which may run in a test mode with its own data directory. In agent mode it holds
 * an exclusive lock file, opens the database and serves commands over a pipe. Alongside this, a
 * background loop trims the journal hourly and an optional loop runs synthetic jobs. When the pipe
 * server returns or throws, both loops are cancelled and awaited before exit.
 */
using System.IO.Pipes;
using System.Text.Json;
using HomeSecurity.Agent.Contracts;
namespace HomeSecurity.Agent;
internal sealed class Program
{
    static async Task Main(string[] args)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Windows only.");
        if (args.FirstOrDefault() == "--crash-harness") { await CrashTestHost.RunAsync(args); return; }
        var root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"HomeSecurityAgent");
        if (args.FirstOrDefault()?.StartsWith("--drive-",StringComparison.Ordinal)==true){await DriveNativeCommands.Run(args,root);return;}
        string? pipe=null;
        // Test modes need exactly one absolute directory. It replaces the data root and also
        // determines the pipe name, so parallel tests with different directories stay apart.
        if(args.Length!=0){if(args.Length!=2||(args[0]!="--bridge-test"&&args[0]!="--synthetic-test")||!Path.IsPathFullyQualified(args[1]))throw new ArgumentException("Expected --bridge-test <absolute isolated directory>.");root=Path.GetFullPath(args[1]);pipe=AgentProtocol.TestPipeName(root);}
        PrivateDirectory.Create(root);
        // FileShare.None makes a second instance on the same root fail here before it touches the
        // database. The lock is held until Main returns.
        using var lockHandle=new FileStream(Path.Combine(root,"agent.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        var database=new AgentDatabase(root);
        new IntegrationCredentials(database,Path.Combine(root,"integration-secrets"));
        using var stop=new CancellationTokenSource();
        // Setting Cancel keeps the process alive, so Ctrl+C triggers the orderly shutdown below
        // instead of ending the process immediately.
        Console.CancelKeyPress+=(_,evt)=>{evt.Cancel=true;stop.Cancel();};
        Console.WriteLine("HomeSecurityAgent: ready; media engine not implemented.");
        // Retention runs once at startup and then hourly, keeping 30 days of results.
        var maintenance=Task.Run(async()=>{while(!stop.IsCancellationRequested){database.RetainJournal(DateTimeOffset.UtcNow,TimeSpan.FromDays(30));try{await Task.Delay(TimeSpan.FromHours(1),stop.Token);}catch(OperationCanceledException){break;}}});
        var worker=args.FirstOrDefault()=="--synthetic-test"?new SyntheticFileWorker(new SyntheticJobs(database),root):null;
        // Without a worker this task ends at once. Otherwise it runs one job, then pauses 250 ms.
        var work=Task.Run(async()=>{while(worker!=null&&!stop.IsCancellationRequested){try{await worker.RunOneAsync(DateTimeOffset.UtcNow,stop.Token);await Task.Delay(250,stop.Token);}catch(OperationCanceledException){break;}}});
        try{await new PipeServer(new AgentDispatcher(database),pipe).RunAsync(stop.Token);}finally{await stop.CancelAsync();await Task.WhenAll(maintenance,work);}
    }
}
