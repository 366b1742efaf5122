/*
 * Defines the messages exchanged with the agent and how they travel over a named pipe private to
 * the current Windows user. Each message is serialized to JSON with the shared options and sent as
 * a frame: a 4-byte little-endian length, then the UTF-8 body, at most 64 KiB. Both sides must
 * frame with WriteAsync and ReadAsync. IsAllowed limits which command names and argument shapes
 * are accepted, and IsTrustedPanel limits which web page counts as the panel.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace HomeSecurity.Agent.Contracts;

public sealed record AgentCommand(int Version, Guid Id, string Name, JsonElement Args, DateTimeOffset ExpiresAt);
public sealed record AgentReply(Guid Id, string Status, string? Code = null, JsonElement? Result = null);

public static class AgentProtocol
{
    public const int MaxFrameBytes = 64 * 1024;

    /// <summary>
    /// Every check must pass: absolute HTTPS on port 443, no user info, this host in any letter
    /// case, and one of three exact paths; the query and fragment are not examined.
    /// </summary>
    public static bool IsTrustedPanel(string source) =>
        Uri.TryCreate(source, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps &&
        u.Port == 443 &&
        string.IsNullOrEmpty(u.UserInfo) &&
        u.Host.Equals("qualalin.github.io", StringComparison.OrdinalIgnoreCase) &&
        u.AbsolutePath is ("/kamera/" or "/kamera/index.html" or "/kamera/panel.html");

    public static string PipeName
    {
        get
        {
            var sid = WindowsIdentity.GetCurrent().User!.Value;
            // Hashing the user's SID and keeping 24 hex characters gives each Windows user a
            // stable name that differs from other users' names.
            return "HomeSecurity.Agent.v1." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sid)))[..24];
        }
    }
    /// <summary>
    /// Upper-casing the full path means differently cased or relative spellings of one directory
    /// yield the same test pipe.
    /// </summary>
    public static string TestPipeName(string directory) => PipeName + ".test." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(directory).ToUpperInvariant())))[..16];
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { MaxDepth = 16 };
    public static JsonElement Element(object value) => JsonSerializer.SerializeToElement(value, Json);

    public static bool IsAllowed(string name, JsonElement args)
    {
        if (args.ValueKind != JsonValueKind.Object) return false;
        var props = args.EnumerateObject().ToArray();
        // Duplicate properties are counted, so an args object with "id" twice fails the length
        // check of 1.
        return name switch
        {
            "agent.ping" or "system.snapshot" => props.Length == 0,
            "command.status" => props.Length == 1 && props[0].Name == "id" && props[0].Value.ValueKind == JsonValueKind.String && Guid.TryParse(props[0].Value.GetString(), out _),
            _ => false
        };
    }

    public static async Task WriteAsync<T>(Stream stream, T value, CancellationToken ct)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(value, Json);
        // Oversized frames are rejected before anything is written, so the stream never holds a
        // partial frame.
        if (data.Length > MaxFrameBytes) throw new InvalidDataException("Frame too large.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, data.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(data, ct);
        await stream.FlushAsync(ct);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // Checking the length before allocating caps the buffer at 64 KiB, and a JSON null body
        // throws.
        if (length <= 0 || length > MaxFrameBytes) throw new InvalidDataException("Invalid frame size.");
        var data = new byte[length];
        await stream.ReadExactlyAsync(data, ct);
        return JsonSerializer.Deserialize<T>(data, Json) ?? throw new InvalidDataException("Invalid JSON.");
    }
}
