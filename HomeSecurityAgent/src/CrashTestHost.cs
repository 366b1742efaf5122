/*
 * Runs one step of the synthetic file worker in a throwaway directory and can freeze at a named
 * stage, so the state left by an interrupted run can be examined. The directory name must start
 * with HomeSecurityCrash- and the directory must hold test-only.marker before anything is opened.
 */
using System.Threading;
using System.IO;
using System.Threading.Tasks;
namespace HomeSecurity.Agent;

public static class CrashTestHost
{
 public static async Task RunAsync(string[] args)
 {
  if(args.Length!=4||!Path.IsPathFullyQualified(args[1])
   ||args[2] is not ("queued" or "claimed" or "partial" or "receipt" or "completed" or "recover")
   ||!Guid.TryParse(args[3],out var id))throw new ArgumentException("Invalid isolated harness arguments.");
  var root=Path.GetFullPath(args[1]);
  if(!Path.GetFileName(root).StartsWith("HomeSecurityCrash-",StringComparison.Ordinal)
   ||!File.Exists(Path.Combine(root,"test-only.marker")))
   throw new ArgumentException("Test marker required.");
  using var instance=new FileStream(Path.Combine(root,"agent.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  var jobs=new SyntheticJobs(new AgentDatabase(root,true),null);
  var worker=new SyntheticFileWorker(jobs,root);
  // Only the stage named in args[2] stops. It prints and flushes the CHECKPOINT line so a reader
  // of stdout sees it, then blocks forever.
  void Stop(string stage){if(stage!=args[2])return;Console.WriteLine("CHECKPOINT:"+stage);Console.Out.Flush();Thread.Sleep(Timeout.Infinite);}
  // For "recover", writing the fixture and enqueueing are skipped, and the worker runs against
  // whatever the database already holds.
  if(args[2]!="recover")
  {
   await File.WriteAllTextAsync(Path.Combine(worker.Inbox,"fixture.txt"),"crash-test-fixture");
   jobs.Enqueue(id,"fixture.txt",3);Stop("queued");
  }
  await worker.RunOneAsync(DateTimeOffset.UtcNow,default,null,Stop);
  Console.WriteLine("STATUS:"+jobs.Status(id));
 }
}
