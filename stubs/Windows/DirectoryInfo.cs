// STAND-IN (stubs/Windows): not Windows. Directory ACLs throw under Mono; this DirectoryInfo
// applies an owner-only DirectorySecurity as mode 700 and otherwise reads the real folder.
using System.Security.AccessControl;

namespace HomeSecurity.Agent;

internal sealed class DirectoryInfo(string path)
{
    public string FullName { get; } = Path.GetFullPath(path);
    public FileAttributes Attributes => File.GetAttributes(FullName);
    public DirectoryInfo? Parent => Path.GetDirectoryName(FullName) is { } parent ? new(parent) : null;
    public void Create(DirectorySecurity acl) { Directory.CreateDirectory(FullName); SetAccessControl(acl); }
    public void SetAccessControl(DirectorySecurity acl) => UnixAccount.OwnerOnly(FullName, true);
}
