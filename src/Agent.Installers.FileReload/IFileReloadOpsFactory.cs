namespace Agent.Installers.FileReload;

/// <summary>Opens the host operations for a connection and probes the TLS endpoint it serves.</summary>
public interface IFileReloadOpsFactory
{
    /// <summary>Ops on the host the connection's execution mode names; the caller disposes them.</summary>
    Task<IFileReloadOps> OpenAsync(FileReloadConnection conn, CancellationToken ct);

    /// <summary>Uppercase hex SHA-256 of the certificate served at host:port; null when none is presented.</summary>
    Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct);
}
