// STAND-IN (stubs/Windows): not Windows. The agent's Main refuses anything but Windows; the code
// built on these stand-ins runs as on Windows, so the stand-in answers true.
namespace HomeSecurity.Agent;

internal sealed class OperatingSystem
{
    public static bool IsWindows() => true;
}
