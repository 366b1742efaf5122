// STAND-IN (stubs/Windows): not Windows. Windows opens Process.Start(url) { UseShellExecute = true }
// in the default browser and runs a program given by its path; Mono's shell execute starts nothing
// here. This Process is the framework's, except that such a start hands a URL to xdg-open (the
// desktop's way to open the default browser) and runs a program directly.
using System.Diagnostics;

namespace HomeSecurity.Agent
{
    internal sealed class Process : System.Diagnostics.Process
    {
        public static new System.Diagnostics.Process? Start(ProcessStartInfo startInfo) => ShellExecute.Start(startInfo);
    }
}

namespace HomeSecurityDesktop
{
    internal sealed class Process : System.Diagnostics.Process
    {
        public static new System.Diagnostics.Process? Start(ProcessStartInfo startInfo) => HomeSecurity.Agent.ShellExecute.Start(startInfo);
    }
}

namespace HomeSecurity.Agent
{
    internal static class ShellExecute
    {
        public static System.Diagnostics.Process? Start(ProcessStartInfo startInfo)
        {
            if (!startInfo.UseShellExecute) return System.Diagnostics.Process.Start(startInfo);
            if (Uri.TryCreate(startInfo.FileName, UriKind.Absolute, out var url) && !url.IsFile)
                return System.Diagnostics.Process.Start(new ProcessStartInfo("xdg-open", "\"" + url.AbsoluteUri.Replace("\"", "%22") + "\"") { UseShellExecute = false });
            return System.Diagnostics.Process.Start(new ProcessStartInfo(startInfo.FileName, startInfo.Arguments) { UseShellExecute = false, WorkingDirectory = startInfo.WorkingDirectory });
        }
    }
}
