/*
 * Holds the agent's settings, bound from the "Agent" section, with defaults and nested transport
 * and offline-queue settings. AgentOptionsValidator.Validate checks them in a fixed order and
 * throws InvalidOperationException at the first rule that fails. WithTransport gives a copy with
 * only the transport swapped.
 */
using ControlPlane.Core.Security;

namespace Agent;

public sealed class AgentOptions
{
    public const string SectionName = "Agent";

    public string AgentId { get; init; } = string.Empty;

    public Uri HubUrl { get; init; } = new("https://localhost:5099/agents");

    public string VaultDirectory { get; init; } =
        Path.Combine(AppContext.BaseDirectory, "vault");

    public bool DevTrustServerCertificate { get; init; }

    public AgentTransportOptions Transport { get; init; } = new();

    public AgentOfflineQueueClientOptions OfflineQueue { get; init; } = new();

    /// <summary>
    /// Builds a new instance with every other property carried over. The OfflineQueue object is
    /// shared by reference, not duplicated. A null transport throws ArgumentNullException.
    /// </summary>
    public AgentOptions WithTransport(AgentTransportOptions transport) => new()
    {
        AgentId = AgentId,
        HubUrl = HubUrl,
        VaultDirectory = VaultDirectory,
        Transport = transport ?? throw new ArgumentNullException(nameof(transport)),
        OfflineQueue = OfflineQueue,
        DevTrustServerCertificate = DevTrustServerCertificate,
    };
}

public sealed class AgentOfflineQueueClientOptions
{
    public bool Enabled { get; init; } = true;

    public int PollSeconds { get; init; } = 5;

    public int BatchSize { get; init; } = 16;

    public int Capacity { get; init; } = 1000;
}

public sealed class AgentTransportOptions
{
    public string Mode { get; init; } = "DirectMtls";

    public OrbitRelayTransportOptions? OrbitRelay { get; init; }
}

public sealed class OrbitRelayTransportOptions
{
    public string RelayUrl { get; init; } = string.Empty;

    public string? TlsPinSha256 { get; init; }
}

public static class AgentOptionsValidator
{
    public static void Validate(AgentOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The default AgentId fails this parse, so an agent that has not been configured stops
        // here.
        if (!Guid.TryParse(options.AgentId, out _))
        {
            throw new InvalidOperationException("Agent:AgentId must be the PublicId returned by the enrollment flow.");
        }
        if (options.HubUrl is not { IsAbsoluteUri: true, Scheme: var scheme } || scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException("Agent:HubUrl must be an absolute HTTPS URL for mTLS.");
        }
        if (string.IsNullOrWhiteSpace(options.VaultDirectory))
        {
            throw new InvalidOperationException("Agent:VaultDirectory is required.");
        }
        // Bounds are inclusive. For example, PollSeconds 0 or 61 throws, and 1 or 60 passes. A
        // null OfflineQueue skips this check entirely.
        if (options.OfflineQueue is not null
            && (options.OfflineQueue.PollSeconds is < 1 or > 60
                || options.OfflineQueue.BatchSize is < 1 or > AgentOfflineQueueProtocol.MaximumBatchSize
                || options.OfflineQueue.Capacity is < 1 or > AgentOfflineQueueProtocol.MaximumLocalItems))
        {
            throw new InvalidOperationException("Agent:OfflineQueue contains values outside the supported bounds.");
        }
        if (options.Transport is null)
        {
            throw new InvalidOperationException("Agent:Transport is required.");
        }
        if (AgentTransportPolicy.FirstProblem(options.Transport) is { } problem)
        {
            throw new InvalidOperationException(problem.Message);
        }
    }

    internal static int EffectivePort(Uri uri) => uri.IsDefaultPort ? 443 : uri.Port;
}
