/*
 * Keeps integration rows in the SQLite integrations table and their credentials in a SecretStore,
 * linked by a per-configuration revision. Configure saves a secret under a fresh revision,
 * prefixed with a 32-byte header of the integration id and revision GUID. It then upserts the row
 * to point at that revision, with status configured_unverified. The read paths look up the row and
 * load the secret by its revision. They accept it only when the header matches both the id and the
 * revision. Disable only changes the status, and the readers then refuse the integration.
 */
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace HomeSecurity.Agent;

public sealed record IntegrationMetadata(Guid IntegrationId, string Provider, string Status);
public sealed record IntegrationProbe(string Status, string? Code = null);

public sealed class IntegrationCredentials
{
    private readonly AgentDatabase database;
    private readonly SecretStore secrets;

    public IntegrationCredentials(AgentDatabase database, string secretDirectory)
    {
        this.database = database;
        secrets = new(secretDirectory);
    }

    public void ConfigureFake(Guid integrationId, byte[] credential)
    {
        Configure(integrationId, credential, "fake");
    }

    internal void ConfigureDrive(Guid integrationId, byte[] credential)
    {
        Configure(integrationId, credential, "google_drive");
    }

    private void Configure(Guid integrationId, byte[] credential, string provider)
    {
        if (integrationId == Guid.Empty) throw new ArgumentException("Integration ID required.");
        // Credentials must be 16 to 16,000 bytes, so a stored value is at least 48 bytes, the
        // minimum the readers check.
        if (credential.Length is < 16 or > 16_000) throw new ArgumentException("Credential size invalid.");
        // 32 lowercase hex digits without hyphens; it names the secret and is also written into
        // its header.
        var revision = Guid.NewGuid().ToString("N");
        // Layout: bytes 0–15 integration id, 16–31 revision GUID, then the credential; a 100-byte
        // credential yields 132 bytes.
        var protectedValue = new byte[32 + credential.Length];
        integrationId.TryWriteBytes(protectedValue.AsSpan(0, 16));
        Guid.ParseExact(revision, "N").TryWriteBytes(protectedValue.AsSpan(16, 16));
        credential.CopyTo(protectedValue, 32);
        // The secret is saved before the row refers to it, so a failure here leaves the row on its
        // previous revision; the combined buffer is zeroed either way.
        try { secrets.Save(revision, protectedValue); } finally { CryptographicOperations.ZeroMemory(protectedValue); }

        using var connection = database.Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Positional VALUES assume the column order id, provider, revision, status, updated_at;
        // reconfiguring an existing id replaces provider and revision and resets the status.
        command.CommandText = "INSERT INTO integrations VALUES($id,$provider,$revision,'configured_unverified',$now) ON CONFLICT(id) DO UPDATE SET provider=$provider,revision=$revision,status='configured_unverified',updated_at=$now";
        command.Parameters.AddWithValue("$provider", provider);
        command.Parameters.AddWithValue("$id", integrationId.ToString());
        command.Parameters.AddWithValue("$revision", revision);
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    public IntegrationMetadata? GetMetadata(Guid id)
    {
        return Read(id)?.Metadata;
    }

    internal string DriveRevision(Guid id)
    {
        var stored = Read(id);
        // Unknown, non-Drive and disabled integrations all raise the same code.
        if (stored is null || stored.Value.Metadata.Provider != "google_drive" || stored.Value.Metadata.Status == "disabled")
            throw new DriveFailure("INTEGRATION_UNAVAILABLE", true);
        return stored.Value.Revision;
    }

    internal byte[] ResolveDrive(Guid id)
    {
        var stored = Read(id);
        if (stored is null || stored.Value.Metadata.Provider != "google_drive" || stored.Value.Metadata.Status == "disabled")
            throw new DriveFailure("INTEGRATION_UNAVAILABLE", true);
        byte[]? protectedValue = null;
        try
        {
            protectedValue = secrets.Read(stored.Value.Revision);
            // A secret too short to hold a 16-byte credential, or whose header names another
            // integration or revision, is treated as unavailable.
            if (protectedValue is null || protectedValue.Length < 48 ||
                new Guid(protectedValue.AsSpan(0, 16).ToArray()) != id ||
                new Guid(protectedValue.AsSpan(16, 16).ToArray()).ToString("N") != stored.Value.Revision)
                throw new DriveFailure("SECRET_UNAVAILABLE", true);
            // Returns a new copy of the bytes after the header, owned by the caller, while the
            // full buffer is zeroed in finally.
            return protectedValue.AsSpan(32).ToArray();
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new DriveFailure("SECRET_UNREADABLE", true);
        }
        finally { if (protectedValue is not null) CryptographicOperations.ZeroMemory(protectedValue); }
    }

    private (IntegrationMetadata Metadata, string Revision)? Read(Guid id)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT provider,status,revision FROM integrations WHERE id=$id";
        command.Parameters.AddWithValue("$id", id.ToString());
        using var reader = command.ExecuteReader();
        if (!reader.Read()) return null;
        // Columns are read by position in the SELECT: provider, status, then revision.
        return (new(id, reader.GetString(0), reader.GetString(1)), reader.GetString(2));
    }

    public void Disable(Guid id)
    {
        using var connection = database.Open();
        using var command = connection.CreateCommand();
        // An unknown id updates no row and raises nothing.
        command.CommandText = "UPDATE integrations SET status='disabled',updated_at=$now WHERE id=$id";
        command.Parameters.AddWithValue("$id", id.ToString());
        command.Parameters.AddWithValue("$now", DateTimeOffset.UtcNow.ToString("O"));
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Reports problems as a status value instead of throwing, checking in order: row exists, not
    /// disabled, provider is fake, then the secret and its binding.
    /// </summary>
    public IntegrationProbe ProbeFake(Guid id)
    {
        var stored = Read(id);
        if (stored is null) return new("not_configured", "INTEGRATION_NOT_FOUND");
        if (stored.Value.Metadata.Status == "disabled") return new("disabled");
        if (stored.Value.Metadata.Provider != "fake") return new("not_applicable");
        byte[]? protectedValue = null;
        try
        {
            protectedValue = secrets.Read(stored.Value.Revision);
            if (protectedValue is null) return new("credential_unavailable", "SECRET_MISSING");
            if (protectedValue.Length < 48 || new Guid(protectedValue.AsSpan(0, 16).ToArray()) != id ||
                new Guid(protectedValue.AsSpan(16, 16).ToArray()).ToString("N") != stored.Value.Revision)
                return new("credential_unavailable", "SECRET_BINDING_INVALID");
            return new("fake_verified");
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException or ArgumentException)
        {
            return new("credential_unavailable", "SECRET_UNREADABLE");
        }
        finally { if (protectedValue is not null) CryptographicOperations.ZeroMemory(protectedValue); }
    }
}
