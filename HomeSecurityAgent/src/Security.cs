/*
 * PrivateDirectory gives a directory a protected ACL that drops inherited rules and grants only
 * the current user full control, inherited by files and subfolders. SecretStore keeps each secret
 * as one file under such a directory, encrypted with DPAPI for the current user. It writes through
 * a uniquely named temp file renamed over the target. Reads reject reparse points and files over
 * 32768 bytes.
 */
using System.Security.AccessControl;
using System.Security.Principal;

namespace HomeSecurity.Agent;

/// <summary>Owner-only directory whose ACL is inherited by children.</summary>
public static class PrivateDirectory
{
	/// <summary>Creates or hardens a directory to protected DACLs with inheritance.</summary>
	public static void Create(string path){var acl=new DirectorySecurity();acl.SetAccessRuleProtection(true,false);var owner=WindowsIdentity.GetCurrent().User!;acl.SetOwner(owner);acl.AddAccessRule(new FileSystemAccessRule(owner,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));new DirectoryInfo(path).Create(acl);new DirectoryInfo(path).SetAccessControl(acl);}
}
/// <summary>Independently encrypted sensitive secrets.</summary>
public sealed class SecretStore
{
	/// <summary>
	/// Created private in the constructor; every secret lives at root/id.dpapi.
	/// </summary>
	private readonly string root;
	/// <summary>Initializes the store.</summary>
	public SecretStore(string root){this.root=root;PrivateDirectory.Create(root);}
	/// <summary>
	/// Identifiers of 1 to 64 ASCII letters, digits, '-' or '_' cannot contain separators or dots,
	/// so the path stays directly inside root. Example: "drive-token" maps to
	/// root/drive-token.dpapi, while "../x" throws.
	/// </summary>
	private string PathFor(string id) { if(string.IsNullOrEmpty(id)||id.Length>64||id.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-'or'_'))) throw new ArgumentException("Invalid secret identifier.");return Path.Combine(root,id+".dpapi"); }
	/// <summary>Writes atomic file.</summary>
	public void Save(string id,byte[] secret){int size=secret.Length;if(size<16||size>16384)throw new ArgumentException("Invalid secret size.");var path=PathFor(id);var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";try{var protectedSecret=System.Security.Cryptography.ProtectedData.Protect(secret,null,System.Security.Cryptography.DataProtectionScope.CurrentUser);using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(protectedSecret);stream.Flush(true);}File.Move(temp,path,overwrite:true);}finally{if(File.Exists(temp))File.Delete(temp);}}
	/// <summary>Reads and decrypts from this path.</summary>
	public byte[]? Read(string id){var path=PathFor(id);if(File.Exists(path)){if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0||new FileInfo(path).Length>32768)throw new IOException("Invalid encrypted file.");}return File.Exists(path)?System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(path),null,System.Security.Cryptography.DataProtectionScope.CurrentUser):null;}
}
/// <summary>Queue claim returned to the worker.</summary>
public sealed record JobLease(Guid Id,string InputName,string Token,int Attempt);
