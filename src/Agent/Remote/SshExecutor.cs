using System.Text;
using ControlPlane.Core.Contracts;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Agent.Remote;

/// <summary>
/// Adapter the agent provides over SSH.NET's <see cref="SshClient"/>; <c>ControlPlane.Core</c> /
/// <c>Agent.Installers.Generic</c> never see SSH.NET types.
/// </summary>
public sealed class SshExecutor : IRemoteExecutor
{
    private readonly SshClient client;
    private readonly RemoteEndpoint endpoint;
    private readonly PrivateKeyFile? privateKey;
    private const int NotFoundExitCode = 66;

    private SshExecutor(SshClient client, RemoteEndpoint endpoint, PrivateKeyFile? privateKey)
    {
        this.client = client;
        this.endpoint = endpoint;
        this.privateKey = privateKey;
    }

    public static async Task<IRemoteExecutor> ConnectAsync(RemoteEndpoint endpoint, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(endpoint);

        // Host-key pinning: Control hands down the expected SHA256 digest, and a connection that
        // fails before the presented key was verified is surfaced as a host-key mismatch.
        var verification = new SshHostKeyVerification(endpoint.Host, endpoint.HostKeyFingerprint);

        PrivateKeyFile? key = null;
        SshClient? client = null;
        try
        {
            var methods = new List<AuthenticationMethod>();
            if (!string.IsNullOrWhiteSpace(endpoint.PrivateKeyPem))
            {
                using var stream = new MemoryStream(Encoding.UTF8.GetBytes(endpoint.PrivateKeyPem!));
                // An empty passphrase is treated the same as none and uses the unencrypted-key
                // constructor.
                key = string.IsNullOrEmpty(endpoint.PrivateKeyPassphrase)
                    ? new PrivateKeyFile(stream)
                    : new PrivateKeyFile(stream, endpoint.PrivateKeyPassphrase);
                methods.Add(new PrivateKeyAuthenticationMethod(endpoint.Username, key));
            }

            if (!string.IsNullOrEmpty(endpoint.Password))
            {
                methods.Add(new PasswordAuthenticationMethod(endpoint.Username, endpoint.Password));
            }

            if (methods.Count == 0)
            {
                throw new InvalidOperationException("El destino no trae ni llave ni contraseña para autenticarse por SSH.");
            }

            var info = new ConnectionInfo(endpoint.Host, endpoint.Port, endpoint.Username, methods.ToArray());
            client = new SshClient(info);
            // Control tells us the host key to expect.
            client.HostKeyReceived += (_, e) => e.CanTrust = verification.Accept(e.FingerPrintSHA256);

            try
            {
                await client.ConnectAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (!verification.Verified && ex is not OperationCanceledException)
            {
                throw new SshHostKeyMismatchException(endpoint.Host, verification.Presented, ex);
            }

            // A successful connect alone is not enough; the key must also count as verified before
            // an executor is returned.
            verification.EnsureVerified();

            var executor = new SshExecutor(client, endpoint, key);
            // Ownership moves to the executor here; nulling the locals keeps the finally block
            // from disposing the live client and key.
            client = null;
            key = null;
            return executor;
        }
        finally
        {
            client?.Dispose();
            key?.Dispose();
        }
    }

    public async Task<RemoteCommandResult> RunAsync(string command, CancellationToken ct)
        => await ExecuteAsync(command, ct, elevate: null).ConfigureAwait(false);

    public async Task UploadTextAsync(string remotePath, string content, bool restrictPermissions, CancellationToken ct)
    {
        // The content travels over stdin, never on a process command line, and is first staged
        // without elevation under a GUID name in a directory below the remote home (not /tmp);
        // umask 077 keeps the staging area and the file owner-only. Only then is it installed
        // at the destination path, with elevation when the endpoint asks for it.
        var stagedName = Guid.NewGuid().ToString("N");
        // The "N" format yields 32 hex digits only, so the name can be spliced into the
        // double-quoted path without further quoting.
        var staged = await ExecuteAsync(
            $"umask 077; d=\"$HOME/.orbit-staging\"; mkdir -p \"$d\" && cat > \"$d/{stagedName}\" && printf %s \"$d/{stagedName}\"",
            ct, elevate: false, stdin: content).ConfigureAwait(false);
        if (staged.ExitCode != 0)
        {
            throw new InvalidOperationException($"No se pudo preparar el archivo remoto (exit code {staged.ExitCode}).");
        }

        var source = staged.StandardOutput.Trim();
        // The staging path must be absolute; anything else fails closed rather than quoting
        // whatever the remote shell printed.
        if (!source.StartsWith('/'))
        {
            throw new InvalidOperationException("El área de preparación remota no resolvió a una ruta absoluta; no se escribe nada en el destino.");
        }

        // 0600 is owner read/write only; 0644 also lets group and others read.
        var mode = restrictPermissions ? "0600" : "0644";
        // The install exit code is captured in rc so the staged copy is removed whether or not
        // install succeeded, and that code is still what the caller sees.
        var finalize = await ExecuteAsync(
            $"install -m {mode} {Quote(source)} {Quote(remotePath)}; rc=$?; rm -f {Quote(source)}; exit $rc",
            ct).ConfigureAwait(false);
        if (finalize.ExitCode != 0)
        {
            throw new InvalidOperationException($"No se pudo escribir '{remotePath}' en el servidor administrado (exit code {finalize.ExitCode}).");
        }
    }

    public async Task<string?> DownloadTextAsync(string remotePath, CancellationToken ct)
    {
        var quoted = Quote(remotePath);
        // A sentinel exit code distinguishes "legitimately absent" from a transport error.
        var result = await ExecuteAsync($"if [ -f {quoted} ]; then cat -- {quoted}; else exit {NotFoundExitCode}; fi", ct).ConfigureAwait(false);
        // Exit 66 covers both "absent" and "not a regular file", such as a directory.
        if (result.ExitCode == NotFoundExitCode)
        {
            return null;
        }

        if (result.ExitCode != 0)
        {
            throw new InvalidOperationException($"No se pudo leer '{remotePath}' del servidor administrado (exit code {result.ExitCode}).");
        }

        // Output is returned untrimmed so trailing newlines in the file are preserved.
        return result.StandardOutput;
    }

    private async Task<RemoteCommandResult> ExecuteAsync(string command, CancellationToken ct, bool? elevate = null, string? stdin = null)
    {
        var elevated = elevate ?? endpoint.Privilege == RemotePrivilegeMode.Sudo;
        // Passing elevate: false forces a plain shell even on a Sudo endpoint, and elevate:
        // true only adds sudo when the endpoint is configured for Sudo.
        var wrapped = elevated && endpoint.Privilege == RemotePrivilegeMode.Sudo
            // `-S` makes sudo read the password from stdin, so it never appears on the command
            // line; `-p ''` suppresses the prompt.
            ? "sudo -S -p '' -- /bin/sh -c " + Quote(command)
            : "/bin/sh -c " + Quote(command);

        using var cmd = client.CreateCommand(wrapped);
        // Execution must be wired before stdin is drained: sudo reads the password the moment the
        // command starts. Awaiting the write first deadlocks against a password prompt.
        var execution = cmd.ExecuteAsync(ct);
        // The sudo password goes first on stdin, ahead of any payload. With a null payload the
        // concatenation still sends just "password\n".
        var input = elevated && endpoint.Privilege == RemotePrivilegeMode.Sudo
            ? (endpoint.Password is null ? stdin : endpoint.Password + "\n" + stdin)
            : stdin;
        if (input is not null)
        {
            await using var stream = cmd.CreateInputStream();
            var bytes = System.Text.Encoding.UTF8.GetBytes(input);
            await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        }

        await execution.ConfigureAwait(false);
        // A missing exit status becomes -1, so callers that test for non-zero treat it as failure.
        return new RemoteCommandResult(cmd.ExitStatus ?? -1, cmd.Result, cmd.Error);
    }

    /// <summary>
    /// Single-quotes a value for the POSIX shell SSH.NET passes the command to, so paths reach
    /// the remote shell as arguments rather than concatenated raw.
    /// </summary>
    private static string Quote(string value)
        => "'" + value.Replace("'", "'\\''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// Disposal is synchronous; the optional key is released after the client that used it.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        client.Dispose();
        privateKey?.Dispose();
        return ValueTask.CompletedTask;
    }
}
