/*
 * Writes the runtime configuration JSON by replacing the destination in one step. It serializes
 * into a uniquely named hidden temporary file beside the destination and forces it to disk. It
 * then renames that file over the target and, on Unix, limits access to the owner. The finally
 * block removes the temporary file if any step before the rename fails, so a failed write leaves
 * the previous destination untouched.
 */
using System;
using System.IO;
using System.Security;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Security;

namespace Agent.Enrollment;

public static class AgentRuntimeConfigurationWriter
{
    public const string FileName = "agent.runtime.json";

    /// <summary>
    /// This is based on the executable's directory, not the working directory, so the default does
    /// not change with where the command is run.
    /// </summary>
    public static string DefaultPath => Path.Combine(AppContext.BaseDirectory, FileName);

    /// <summary>
    /// Blank or whitespace pins become null, so the writer omits the property instead of storing an
    /// empty pin.
    /// </summary>
    public static string? NormalizeTlsPin(string? pin)
        => string.IsNullOrWhiteSpace(pin) ? null : pin;

    /// <summary>
    /// Writes the operational configuration produced by the authenticated enrollment exchange
    /// through a synchronized temporary file in the destination directory. The caller is
    /// responsible for using a runtime-owned directory so cross-device renames cannot occur.
    /// The Transport section is only written when a relay target is supplied.
    /// </summary>
    public static async Task WriteAsync(
        string path,
        Guid agentPublicId,
        Uri hubUrl,
        string vaultDirectory,
        bool devTrustServerCertificate,
        AgentRelayTarget? relay,
        CancellationToken ct)
    {
        var destination = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(destination)
            ?? throw new InvalidOperationException("Agent runtime configuration requires a parent directory.");
        Directory.CreateDirectory(directory);
        // For agent.runtime.json the name is ".agent.runtime.json.<32 hex digits>.tmp". The
        // leading dot hides it on Unix, and the GUID keeps two concurrent writers from sharing a
        // file.
        var temporary = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = OpenNewRestrictedFile(temporary))
            using (var json = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = true }))
            {
                json.WriteStartObject();
                json.WritePropertyName("Agent");
                json.WriteStartObject();
                // The Guid is written in the hyphenated "D" form, which Guid.TryParse in the
                // health check accepts.
                json.WriteString(nameof(AgentOptions.AgentId), agentPublicId);
                json.WriteString(nameof(AgentOptions.HubUrl), hubUrl.AbsoluteUri);
                json.WriteString(nameof(AgentOptions.VaultDirectory), vaultDirectory);
                // The flag is written only when true, so a missing property reads back as false.
                if (devTrustServerCertificate) json.WriteBoolean(nameof(AgentOptions.DevTrustServerCertificate), true);
                if (relay is not null)
                {
                    json.WritePropertyName(nameof(AgentOptions.Transport));
                    json.WriteStartObject();
                    // The mode is stored as the enum member name rather than its number.
                    json.WriteString(nameof(AgentTransportOptions.Mode), nameof(AgentTransportMode.OrbitRelay));
                    json.WritePropertyName(nameof(AgentTransportOptions.OrbitRelay));
                    json.WriteStartObject();
                    json.WriteString(nameof(OrbitRelayTransportOptions.RelayUrl), relay.RelayUrl);
                    if (NormalizeTlsPin(relay.TlsPinSha256) is { } tlsPin) json.WriteString(nameof(OrbitRelayTransportOptions.TlsPinSha256), tlsPin);
                    json.WriteEndObject();
                    json.WriteEndObject();
                }
                json.WriteEndObject();
                json.WriteEndObject();
                // The order matters: the JSON writer buffers into the stream, the stream buffers
                // to the OS, and Flush(true) asks the OS to persist the data before the rename
                // makes the file visible.
                await json.FlushAsync(ct);
                await stream.FlushAsync(ct);
                stream.Flush(flushToDisk: true);
            }
            // Temporary and destination share a directory, so the move replaces the file in one
            // step, and overwrite lets re-enrollment replace an older file.
            File.Move(temporary, destination, overwrite: true);
            // Owner read/write is applied again on the final path. On Windows nothing is changed,
            // so the file keeps the access the directory grants.
            RestrictFile(destination);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static FileStream OpenNewRestrictedFile(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            // UnixCreateMode is left out on Windows, and CreateNew still fails if the temporary
            // name already exists.
            return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }
        return new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                Options = FileOptions.Asynchronous,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
            });
    }

    private static void RestrictFile(string path)
    {
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
    }
}
