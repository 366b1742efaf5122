// STAND-IN (stubs/Windows): not Windows. Windows refuses a second open of a file held with
// FileShare.None, also from another process; Mono checks nothing across processes. This
// FileStream is the framework's, plus an exclusive fcntl(2) write lock while it is held with FileShare.None,
// so that a second holder (another agent on the same folder) is refused as on Windows.
using Mono.Unix;
using Mono.Unix.Native;

namespace HomeSecurity.Agent;

public sealed class FileStream : System.IO.FileStream
{
    private readonly UnixStream? exclusive;

    public FileStream(string path, FileMode mode, FileAccess access, FileShare share) : base(path, mode, access, share)
    {
        if (share != FileShare.None) return;
        exclusive = new UnixFileInfo(path).Open(OpenFlags.O_RDWR);
        var whole = new Flock { l_type = LockType.F_WRLCK, l_whence = SeekFlags.SEEK_SET };
        if (Syscall.fcntl(exclusive.Handle, FcntlCommand.F_SETLK, ref whole) == 0) return;
        exclusive.Dispose();
        base.Dispose(true);
        throw new IOException("The process cannot access the file '" + path + "' because it is being used by another process.");
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) exclusive?.Dispose();
        base.Dispose(disposing);
    }
}
