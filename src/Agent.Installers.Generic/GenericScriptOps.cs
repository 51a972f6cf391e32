/*
 * Carries out the process, file and TLS work for the Generic installer. It writes content to
 * uniquely named temp files, optionally readable by the owner only, and deletes them without ever
 * throwing. It starts a configured command with an explicit argument list and extra environment
 * variables, and turns a non-zero exit into an exception that carries the command's stderr.
 * Thumbprint lookups are passed straight to ServedCertificateProbe.
 */
using System.Diagnostics;
using ControlPlane.Core.Security;

namespace Agent.Installers.Generic;

/// <summary>Operaciones reales de proceso, ficheros y TLS.</summary>
public sealed class GenericScriptOps : IGenericScriptOps
{
    public string WriteTempFile(string content, bool restrictPermissions)
    {
        // The name is "clm-" plus the GUID as 32 hex digits, inside the system temp directory.
        // CreateNew in the restricted branch fails rather than reuse an existing file.
        string path = Path.Combine(Path.GetTempPath(), "clm-" + Guid.NewGuid().ToString("N"));
        // On Windows, or when no restriction is asked for, the file is written by
        // File.WriteAllText with default permissions.
        if (restrictPermissions && !OperatingSystem.IsWindows())
        {
#pragma warning disable CA1416 // El guard de runtime excluye Windows.
            // The file is created with owner read/write only, so no other process can open it
            // before the key is written. The key is never on disk under the default mode.
            using var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead,
            });
            // The writer is disposed before the stream, because using declarations end in reverse
            // order, so buffered text is flushed before the file closes.
            using var writer = new StreamWriter(stream);
            writer.Write(content);
#pragma warning restore CA1416
        }
        else
        {
            File.WriteAllText(path, content);
        }
        return path;
    }

    public void DeleteFile(string path)
    {
        // Every exception is swallowed, so cleanup in a finally block cannot replace the error
        // that made the install fail.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    public async Task RunAsync(string command, IReadOnlyList<string> args,
                               IReadOnlyDictionary<string, string> env, string workingDirectory,
                               CancellationToken ct)
    {
        // Only stderr is redirected. Stdout is inherited from the agent, so no unread stdout pipe
        // can fill up and block the child.
        var startInfo = new ProcessStartInfo
        {
            FileName = command,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        foreach (string a in args) startInfo.ArgumentList.Add(a);
        // These entries are laid over the inherited environment and replace any variable with the
        // same name.
        foreach (KeyValuePair<string, string> kv in env) startInfo.Environment[kv.Key] = kv.Value;
        if (!string.IsNullOrEmpty(workingDirectory)) startInfo.WorkingDirectory = workingDirectory;

        using Process p = Process.Start(startInfo) ?? throw new InvalidOperationException("no se pudo iniciar: " + command);
        // A cancelled operation ends the script too, before its input files are deleted.
        using var kill = ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
        // Stderr is read to the end before waiting for exit, so a child that writes a lot to
        // stderr cannot stall on a full pipe.
        string stderr = await p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        if (p.ExitCode != 0)
            throw new InvalidOperationException($"'{command}' terminó con código {p.ExitCode}: {stderr}");
    }

    public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct)
        => ServedCertificateProbe.GetServedThumbprintAsync(host, port, ct);
}
