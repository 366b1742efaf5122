// STAND-IN (stubs/Windows): not Windows. Windows opens Process.Start(url) { UseShellExecute = true }
// in the default browser and runs a program given by its path; Mono's shell execute starts nothing
// here. This Process is the framework's, except that such a start hands a URL to xdg-open (the
// desktop's way to open the default browser) and runs a program directly. Windows also waits for
// the exit of any process found by its id; Mono's wait returns false at once for a process it did
// not start, so the desktop's process found by id waits until /proc shows it gone or a zombie.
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
        private int waitFor;

        public static new System.Diagnostics.Process? Start(ProcessStartInfo startInfo) => HomeSecurity.Agent.ShellExecute.Start(startInfo);

        /// <summary>Throws ArgumentException when no such process runs, as the framework does.</summary>
        public static new Process GetProcessById(int processId)
        {
            System.Diagnostics.Process.GetProcessById(processId).Dispose();
            return new Process { waitFor = processId };
        }

        public new bool WaitForExit(int milliseconds)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (Running(waitFor))
            {
                if (DateTime.UtcNow >= deadline) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        private static bool Running(int processId)
        {
            try { return File.ReadAllText("/proc/" + processId + "/stat").Split(')').Last().TrimStart()[0] != 'Z'; }
            catch (IOException) { return false; }
        }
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
