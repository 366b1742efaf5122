// Build glue for net48: the few newer BCL members the code calls that the Polyfill package does
// not supply, each written as the newer framework defines it.
using System.Net;
using System.Net.Sockets;

namespace System.Net.Http
{
    /// <summary>Newer frameworks raise this for a broken response stream; net48 never does.</summary>
    internal class HttpIOException(string message) : IOException(message);
}

internal static class Net48Compat
{
    extension(Path)
    {
        /// <summary>True for a path that names one location whatever the current folder: "/x" here, "C:\x" or "\\server\x" on Windows.</summary>
        public static bool IsPathFullyQualified(string path) =>
            Path.DirectorySeparatorChar == '/' ? path.StartsWith("/", StringComparison.Ordinal)
            : path.Length >= 3 && path[1] == ':' && path[2] is '\\' or '/' || path.StartsWith(@"\\", StringComparison.Ordinal) || path.StartsWith("//", StringComparison.Ordinal);
    }

    extension(HttpStatusCode)
    {
        public static HttpStatusCode PermanentRedirect => (HttpStatusCode)308;
    }

    extension(double)
    {
        public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static bool TryWriteBytes(this Guid guid, Span<byte> destination)
    {
        if (destination.Length < 16) return false;
        guid.ToByteArray().CopyTo(destination);
        return true;
    }

    public static Task<TcpClient> AcceptTcpClientAsync(this TcpListener listener, CancellationToken cancellationToken) =>
        listener.AcceptTcpClientAsync().WaitAsync(cancellationToken);
}
