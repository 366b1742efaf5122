/*
 * Dispatches command-line Drive operations against the agent database in the given directory:
 * authorizing, picking or checking a destination folder, queueing uploads, showing or releasing a
 * job, and running the upload worker. The first argument picks the command, and the argument count
 * must match it exactly. Failures reach stderr only as a code or a fixed message, with exit code
 * 2.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;

namespace HomeSecurity.Agent;

/// <summary>Noninteractive native commands: no token, reference, or plaintext
/// file path material is logged or emitted in diagnostics.</summary>
public static class DriveNativeCommands
{
 public static async Task Run(string[] args,string directory)
 {
  PrivateDirectory.Create(directory);
  // The file is opened with FileShare.None and held for the whole command, so a second process
  // using the same directory cannot open it and fails with an IOException.
  using var instance=new FileStream(Path.Combine(directory,"agent.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  var db=new AgentDatabase(directory,true);var credentials=new IntegrationCredentials(db,Path.Combine(directory,"integration-secrets"));
  var queue=new DriveUploadQueue(db);
  // Setting e.Cancel keeps Ctrl+C from ending the process, so work stops through the cancelled
  // token instead.
  using var stop=new CancellationTokenSource();Console.CancelKeyPress+=(_,e)=>{e.Cancel=true;stop.Cancel();};
  try{
   switch(args[0])
   {
    case "--drive-pick-folder" when args.Length==4:
     {var integration=Guid.Parse(args[1]);var folder=GoogleDriveApi.ValidateId(args[3]);
      await GoogleDriveAuthorization.Authorize(Path.GetFullPath(args[2]),integration,credentials,stop.Token,false,folder);
      using var picked=new GoogleDriveApi(credentials);
      await picked.ValidateFolder(integration,folder,stop.Token);
      db.SetState("drive."+integration.ToString("N"),new{status="folder_verified",folderId=folder});
      Console.WriteLine("Google Drive: picked folder confirmed by API; credentials saved using DPAPI.");
     }break;
    case "--drive-check-folder" when args.Length==3:
     {using var api=new GoogleDriveApi(credentials);
      await api.ValidateFolder(Guid.Parse(args[1]),args[2],stop.Token);
      Console.WriteLine("Google Drive: destination folder is accessible and writable.");}break;
    case "--drive-authorize" when args.Length==3:
     await GoogleDriveAuthorization.Authorize(Path.GetFullPath(args[2]),Guid.Parse(args[1]),credentials,stop.Token);
     Console.WriteLine("Google Drive: authorization saved using DPAPI.");break;
    case "--drive-authorize-full" when args.Length==3:
     Console.WriteLine("WARNING: full Drive scope grants access to ALL files, not just the upload folder. Prefer drive.file with an app-authorized folder. Type ALLOW_ALL_FILES to continue; otherwise cancel.");
     // Any reply other than the exact phrase, including end of input, aborts with a DriveFailure
     // whose code is printed.
     if(Console.ReadLine()!="ALLOW_ALL_FILES")throw new DriveFailure("BROAD_SCOPE_NOT_APPROVED",true);
     await GoogleDriveAuthorization.Authorize(Path.GetFullPath(args[2]),Guid.Parse(args[1]),credentials,stop.Token,true);
     Console.WriteLine("Google Drive: full-scope authorization saved using DPAPI.");break;
    case "--drive-enqueue" when args.Length==4:
     var id=queue.Enqueue(Guid.Parse(args[1]),args[2],args[3]);Console.WriteLine("Job: "+id);break;
    case "--drive-status" when args.Length==2:
     Console.WriteLine(JsonSerializer.Serialize<object>(queue.Details(Guid.Parse(args[1]))));break;
    case "--drive-resume" when args.Length==2:queue.ResumeBlocked(Guid.Parse(args[1]));Console.WriteLine("Blocked job released for retry.");break;
    case "--drive-worker" when args.Length==1:
     {using var api=new GoogleDriveApi(credentials,sessionDirectory:Path.Combine(directory,"drive-sessions"));var worker=new DriveUploadWorker(queue,api);
      // Each pass runs one queue step and then waits a second. Cancellation during the wait throws
      // OperationCanceledException, which the handler below reports.
      while(!stop.IsCancellationRequested){await worker.RunOne(stop.Token);await Task.Delay(1000,stop.Token);}break;}
    case "--drive-worker-once" when args.Length==1:
     using(var api=new GoogleDriveApi(credentials,sessionDirectory:Path.Combine(directory,"drive-sessions"))){await new DriveUploadWorker(queue,api).RunOne(stop.Token);}Console.WriteLine("Google Drive: one queue iteration completed; inspect job status for server confirmation.");break;
    // Unknown commands and known ones with the wrong argument count land here. The
    // ArgumentException is caught below and reported only as DRIVE_CONFIGURATION_OR_INPUT_ERROR.
    default:throw new ArgumentException("Invalid native Drive command arguments.");
   }
  }catch(DriveFailure failure){Console.Error.WriteLine(failure.Code);Environment.ExitCode=2;}
  catch(OperationCanceledException){Console.Error.WriteLine("Operation cancelled; leases remain recoverable.");}
  catch(Exception exception) when(exception is IOException or ArgumentException or JsonException or KeyNotFoundException
   or UnauthorizedAccessException or HttpRequestException or CryptographicException or InvalidOperationException)
  {Console.Error.WriteLine("DRIVE_CONFIGURATION_OR_INPUT_ERROR");Environment.ExitCode=2;}
 }
}
