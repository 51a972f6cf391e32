using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Agent.Security;
using Agent.Transport;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Agent.Enrollment;

/// <summary>
/// Traverses the exact same SignalR+mTLS edge a Bastion Satellite uses at startup,
/// authenticates the local private key, and confirms the resulting public identity.
/// No agent state is persisted: a handshake rejection or identity mismatch leaves the
/// vault and runtime configuration untouched for the operator to inspect or re-enroll.
/// </summary>
public sealed class SignalRAgentHealthClient(ILoggerFactory loggerFactory) : IAgentHealthClient
{
    public async Task<Guid> CheckAsync(AgentOptions options, System.Security.Cryptography.X509Certificates.X509Certificate2 identity, CancellationToken ct)
    {
        // The transport is declared before the connection, so it is disposed after the connection.
        await using var transport = await AgentTransportSessionFactory.OpenAsync(options, identity, loggerFactory, ct);
        await using var connection = AgentHubConnectionFactory.Create(options.HubUrl, identity, transport.Proxy, automaticReconnect: false, trustDevServerCertificate: options.DevTrustServerCertificate);
        await connection.StartAsync(ct);
        // The server returns the id it authenticated. This method does not compare it; the caller
        // does.
        return await connection.InvokeAsync<Guid>("HealthWithTransport", transport.Descriptor, ct);
    }
}

public sealed class AgentHealthCheckCoordinator(AgentIdentityStore identityStore, IAgentHealthClient client)
{
    public async Task CheckAsync(AgentOptions options, CancellationToken ct)
    {
        using var identity = await identityStore.LoadRequiredAsync(ct);
        var authenticatedId = await client.CheckAsync(options, identity, ct);
        // An AgentId that does not parse as a GUID fails the same way as a mismatch.
        if (!Guid.TryParse(options.AgentId, out var expectedId) || authenticatedId != expectedId)
            throw new InvalidOperationException("The gateway authenticated a different agent identity. The local vault/runtime pair was not accepted.");
    }
}

public sealed record AgentHealthCheckCommandOptions(string RuntimeConfigurationPath)
{
    public static AgentHealthCheckCommandOptions Parse(IReadOnlyList<string> args)
    {
        // Exactly two arguments are required. Unlike the host command, there is no default path.
        if (args.Count != 2 || !string.Equals(args[0], "--runtime-config", StringComparison.Ordinal))
            throw new ArgumentException("Health check requires '--runtime-config <path>'.");
        if (string.IsNullOrWhiteSpace(args[1]) || args[1].StartsWith("--", StringComparison.Ordinal))
            throw new ArgumentException("--runtime-config requires a path.");
        return new AgentHealthCheckCommandOptions(Path.GetFullPath(args[1]));
    }
}
