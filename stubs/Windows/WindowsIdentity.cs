// STAND-IN (stubs/Windows): not Windows. Replaces the Windows identity calls the code makes with
// their Unix equivalents so that it runs under Mono: the current user's SID is derived from the
// uid (S-1-22-1-<uid>, the same in every assembly), owners are read from files, and owner-only
// access is set with file modes. Compiled into each assembly that calls these types; being in
// the namespace HomeSecurity.Agent, which encloses all three parts, they are found before the
// framework's types of the same name.
using System.Security.Principal;
using Mono.Unix;
using Mono.Unix.Native;

namespace HomeSecurity.Agent;

/// <summary>The current account, as WindowsIdentity.GetCurrent() gives it.</summary>
internal sealed class WindowsIdentity : IDisposable
{
    public static WindowsIdentity GetCurrent() => new();
    public SecurityIdentifier? User => UnixAccount.Sid(Syscall.getuid());
    public void Dispose() { }
}

/// <summary>The Unix means behind the stand-ins.</summary>
internal static class UnixAccount
{
    public static SecurityIdentifier Sid(uint uid) => new("S-1-22-1-" + uid);
    public static uint OwnerOf(string path) => (uint)new UnixFileInfo(path).OwnerUserId;
    /// <summary>Mode 700 for a folder, 600 for a file or socket: the owner alone.</summary>
    public static void OwnerOnly(string path, bool directory)
    {
        if (Syscall.chmod(path, directory ? FilePermissions.S_IRWXU : FilePermissions.S_IRUSR | FilePermissions.S_IWUSR) != 0)
            throw new UnauthorizedAccessException("chmod failed: " + Stdlib.GetLastError());
    }
    /// <summary>Where Mono binds the Unix socket of a named pipe.</summary>
    public static string PipePath(string pipeName) => Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + pipeName);
}
