// STAND-IN (stubs/Windows): not Windows. Mono makes a named pipe a Unix socket, has no pipe ACLs
// (GetAccessControl() throws) and does not end WaitForConnectionAsync on cancellation. These
// same-named pipe types wrap Mono's own: the server's socket file is made owner-only (mode 600)
// for a security that allows the owner alone, the client reads the pipe's owner from that socket
// file, and a cancelled wait ends.
using System.IO.Pipes;

namespace HomeSecurity.Agent;

internal static class NamedPipeServerStreamAcl
{
    public static NamedPipeServerStream Create(string pipeName, PipeDirection direction, int maxNumberOfServerInstances, PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity? pipeSecurity)
    {
        var pipe = new System.IO.Pipes.NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
        if (pipeSecurity is not null) UnixAccount.OwnerOnly(UnixAccount.PipePath(pipeName), false);
        return new(pipe);
    }
}

internal sealed class NamedPipeServerStream(System.IO.Pipes.NamedPipeServerStream pipe) : UnixPipeStream(pipe)
{
    public Task WaitForConnectionAsync(CancellationToken cancellationToken) => pipe.WaitForConnectionAsync().WaitAsync(cancellationToken);
}

internal sealed class NamedPipeClientStream(string serverName, string pipeName, PipeDirection direction, PipeOptions options)
    : UnixPipeStream(new System.IO.Pipes.NamedPipeClientStream(serverName, pipeName, direction, options))
{
    public Task ConnectAsync(CancellationToken cancellationToken) => ((System.IO.Pipes.NamedPipeClientStream)Pipe).ConnectAsync(cancellationToken);
    public PipeSecurity GetAccessControl()
    {
        var security = new PipeSecurity();
        security.SetOwner(UnixAccount.Sid(UnixAccount.OwnerOf(UnixAccount.PipePath(pipeName))));
        return security;
    }
}

/// <summary>Passes the stream calls on to Mono's pipe.</summary>
internal abstract class UnixPipeStream(PipeStream pipe) : Stream
{
    protected PipeStream Pipe => pipe;
    public override bool CanRead => pipe.CanRead;
    public override bool CanSeek => false;
    public override bool CanWrite => pipe.CanWrite;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
    public override void Flush() => pipe.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => pipe.FlushAsync(cancellationToken);
    public override int Read(byte[] buffer, int offset, int count) => pipe.Read(buffer, offset, count);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => pipe.ReadAsync(buffer, offset, count, cancellationToken);
    public override void Write(byte[] buffer, int offset, int count) => pipe.Write(buffer, offset, count);
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => pipe.WriteAsync(buffer, offset, count, cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    protected override void Dispose(bool disposing) { if (disposing) pipe.Dispose(); base.Dispose(disposing); }
}
