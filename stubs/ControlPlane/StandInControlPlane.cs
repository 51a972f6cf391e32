// Stands in for the control plane that clm-agent talks to (not in this repository): what it keeps about
// enrolled agents, in memory only, and how it signs commands, checks signed results and seals credentials,
// all through ControlPlane.Core's protocol classes.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;

namespace ControlPlane.StandIn;

/// <summary>One enrolled agent, bound to the public key of its identity certificate.</summary>
public sealed class AgentRecord(Guid agentPublicId, string identityKeyId, string name)
{
    public Guid AgentPublicId { get; } = agentPublicId;
    /// <summary>Lowercase hex SHA-256 of the identity certificate's SubjectPublicKeyInfo.</summary>
    public string IdentityKeyId { get; } = identityKeyId;
    public string Name { get; set; } = name;
    public string? ConnectionId { get; set; }
    public AgentCredentialKeyDescriptor? CredentialKey { get; set; }
    public AgentMessageSigningKeyDescriptor? ResultSigningKey { get; set; }
    public AgentTransportDescriptor? Transport { get; set; }
    public AgentHostProfileDescriptor? HostProfile { get; set; }
    public bool OfflineQueue { get; set; }
    /// <summary>Set by the kill switch until a person lifts it: registration is refused and no command is routed.</summary>
    public bool TunnelDisabled { get; set; }
    /// <summary>Leases waiting for PullQueuedCommands and their signed result.</summary>
    public List<AgentQueuedCommandLease> Queue { get; } = [];
    public List<AgentReprofileActivationReport> ActivationReports { get; } = [];
}

/// <summary>Startup settings: the enrollment token, the relay handed out at enrollment and the package folder.</summary>
public sealed record StandInSettings(string Token, AgentRelayTarget? Relay, string? PackagesDirectory);

/// <summary>
/// The control plane's state and its side of the signed-message protocol. One tenant and one
/// command-signing key (valid eight hours) per run; every record lock is the record itself.
/// </summary>
public sealed class StandInControlPlane(StandInSettings settings, ILogger<StandInControlPlane> logger) : IDisposable
{
    /// <summary>How long a signed command (and a queued lease) stays valid; the agent accepts up to 1800 s.</summary>
    public const int CommandLifetimeSeconds = 600;
    private readonly ConcurrentDictionary<string, AgentRecord> byIdentity = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<AgentCommandResult>> pending = new();
    /// <summary>Seeded from the clock, so a restarted stand-in keeps sequences above what an agent's ledger saw.</summary>
    private long sequence = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public Guid TenantPublicId { get; } = Guid.NewGuid();
    public AgentMessageSigningKey CommandKey { get; } = AgentMessageSigningKey.CreateEphemeral(DateTimeOffset.UtcNow);
    public StandInSettings Settings => settings;
    public IEnumerable<AgentRecord> Agents => byIdentity.Values;

    public static string IdentityKeyId(X509Certificate2 certificate)
        => AgentMessageProtocol.HashHex(certificate.PublicKey.ExportSubjectPublicKeyInfo());

    public AgentRecord? Find(Guid agentPublicId) => byIdentity.Values.FirstOrDefault(a => a.AgentPublicId == agentPublicId);

    public AgentRecord? Identify(X509Certificate2 certificate) => byIdentity.GetValueOrDefault(IdentityKeyId(certificate));

    /// <summary>
    /// Binds the presented identity certificate to an agent id; enrolling the same key again keeps its id.
    /// The token is compared in fixed time.
    /// </summary>
    public AgentEnrollmentReceipt Enroll(string token, string name, X509Certificate2 identity)
    {
        if (!CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(token ?? ""), Encoding.UTF8.GetBytes(settings.Token)))
            throw new StandInException("ENROLLMENT_TOKEN_INVALID");
        if (!AgentIdentityCertificatePolicy.IsUsable(identity, DateTimeOffset.UtcNow))
            throw new StandInException("AGENT_IDENTITY_CERTIFICATE_INVALID");
        name = (name ?? "").Trim();
        if (name.Length is < 1 or > 150) throw new StandInException("AGENT_NAME_INVALID");
        var keyId = IdentityKeyId(identity);
        var record = byIdentity.GetOrAdd(keyId, k => new AgentRecord(Guid.NewGuid(), k, name));
        record.Name = name;
        logger.LogInformation("Enrolled agent {AgentId} ({Name}), identity key {KeyId}", record.AgentPublicId, name, keyId);
        // The receipt's Relay is null when this stand-in was started without a relay target.
        return new AgentEnrollmentReceipt(record.AgentPublicId, settings.Relay!);
    }

    /// <summary>Records what the agent declares at registration and answers with the command-signing key.</summary>
    public AgentRegistrationReceipt Register(AgentRecord record, string connectionId, string agentId,
        AgentCredentialKeyDescriptor key, AgentTransportDescriptor transport, string commandProtocol,
        AgentMessageSigningKeyDescriptor resultSigningKey, string? offlineProtocol, AgentHostProfileDescriptor profile)
    {
        var now = DateTimeOffset.UtcNow;
        if (!Guid.TryParse(agentId, out var id) || id != record.AgentPublicId) throw new StandInException("AGENT_IDENTITY_MISMATCH");
        if (record.TunnelDisabled) throw new StandInException("AGENT_TUNNEL_DISABLED");
        if (commandProtocol != AgentMessageProtocol.Version) throw new StandInException("AGENT_COMMAND_PROTOCOL_UNSUPPORTED");
        // Results must be signed by the identity certificate's own key.
        if (!AgentMessageProtocol.IsValidDescriptor(resultSigningKey, now) ||
            !string.Equals(resultSigningKey.KeyId, record.IdentityKeyId, StringComparison.OrdinalIgnoreCase))
            throw new StandInException("AGENT_RESULT_KEY_INVALID");
        if (!AgentTransportDescriptorPolicy.IsValid(transport)) throw new StandInException("AGENT_TRANSPORT_INVALID");
        if (offlineProtocol is not null && !AgentOfflineQueueProtocol.IsSupported(offlineProtocol))
            throw new StandInException("AGENT_OFFLINE_PROTOCOL_UNSUPPORTED");
        if (key is null || key.Version != "1" || key.Algorithm != "RSA-OAEP-256+A256GCM" || key.ExpiresAtUtc <= now ||
            !TryHash(key.PublicKeySpkiBase64, out var spkiHash) || spkiHash != key.KeyId)
            throw new StandInException("AGENT_CREDENTIAL_KEY_INVALID");
        lock (record)
        {
            record.ConnectionId = connectionId;
            record.CredentialKey = key;
            record.ResultSigningKey = resultSigningKey;
            record.Transport = transport;
            record.OfflineQueue = offlineProtocol is not null;
            record.HostProfile = AgentHostProfilePolicy.Normalise(profile);
        }
        logger.LogInformation("Registered agent {AgentId} over {Transport} (offline queue: {Offline})",
            record.AgentPublicId, transport.Mode, offlineProtocol is not null);
        return new AgentRegistrationReceipt(record.AgentPublicId, TenantPublicId, AgentMessageProtocol.Version, CommandKey.Descriptor);
    }

    private static bool TryHash(string base64, out string hash)
    {
        try { hash = AgentMessageProtocol.HashHex(Convert.FromBase64String(base64)); return true; }
        catch (FormatException) { hash = ""; return false; }
    }

    /// <summary>Wraps a command into a signed envelope for the agent: fresh message id, sequence and 32-byte nonce.</summary>
    public SignedAgentCommandEnvelope Sign(AgentRecord record, AgentCommand command)
    {
        // The wire form leaves IdempotencyKey null when the JSON omits it; the command and envelope share one.
        if (command.IdempotencyKey is null) command = command with { IdempotencyKey = Guid.NewGuid().ToString("N") };
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return CommandKey.SignCommand(new SignedAgentCommandEnvelope(
            AgentMessageProtocol.Version, AgentMessageProtocol.Algorithm, CommandKey.Descriptor.KeyId,
            TenantPublicId, record.AgentPublicId, Guid.NewGuid(), Interlocked.Increment(ref sequence),
            now, now + CommandLifetimeSeconds, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            command.IdempotencyKey, AgentMessageProtocol.CommandType(command),
            Convert.ToBase64String(AgentMessageProtocol.SerializeCommand(command)), ""));
    }

    /// <summary>
    /// Checks that the result answers exactly this command and carries the agent's result signature,
    /// then decodes it. Throws <see cref="AgentMessageProtocolException"/> otherwise.
    /// </summary>
    public AgentCommandResult Verify(AgentRecord record, SignedAgentCommandEnvelope command, SignedAgentCommandResult result)
    {
        if (result.Version != AgentMessageProtocol.Version || result.Algorithm != AgentMessageProtocol.Algorithm ||
            result.TenantPublicId != TenantPublicId || result.AgentPublicId != record.AgentPublicId ||
            result.MessageId != command.MessageId || result.Sequence != command.Sequence ||
            result.NonceBase64 != command.NonceBase64 || result.IdempotencyKey != command.IdempotencyKey)
            throw new AgentMessageProtocolException("RESULT_BINDING_INVALID");
        if (record.ResultSigningKey is not { } key || !AgentMessageProtocol.VerifyResultSignature(result, key))
            throw new AgentMessageProtocolException("RESULT_SIGNATURE_INVALID");
        return AgentMessageProtocol.DeserializeResult(AgentMessageProtocol.DecodePayload(
            result.ResultPayloadBase64, AgentMessageProtocol.MaximumResultPayloadBytes, "RESULT_PAYLOAD_SIZE_INVALID"));
    }

    /// <summary>
    /// Seals a connection credential for the agent's registered credential key: a fresh AES-256-GCM key
    /// wrapped with RSA-OAEP-256, every metadata field as associated data, valid for three minutes.
    /// </summary>
    public AgentCredentialEnvelope Seal(AgentRecord record, string vaultKey, string credentialType, Guid targetPublicId,
        string purpose, byte[] plaintext)
    {
        var key = record.CredentialKey ?? throw new StandInException("AGENT_CREDENTIAL_KEY_UNKNOWN");
        var contentKey = RandomNumberGenerator.GetBytes(32);
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(key.PublicKeySpkiBase64), out _);
            var iv = RandomNumberGenerator.GetBytes(12);
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var envelope = new AgentCredentialEnvelope("1", "RSA-OAEP-256+A256GCM", key.KeyId, TenantPublicId,
                record.AgentPublicId, targetPublicId, vaultKey, purpose, credentialType, now, now + 180,
                Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                Convert.ToBase64String(rsa.Encrypt(contentKey, RSAEncryptionPadding.OaepSHA256)),
                Convert.ToBase64String(iv), "");
            // Ciphertext followed by the 16-byte tag, as the agent splits it.
            var sealedBytes = new byte[plaintext.Length + 16];
            using var aes = new AesGcm(contentKey, 16);
            aes.Encrypt(iv, plaintext, sealedBytes.AsSpan(0, plaintext.Length), sealedBytes.AsSpan(plaintext.Length),
                AgentCredentialEnvelopeProtocol.BuildAdditionalAuthenticatedData(envelope));
            return envelope with { CiphertextBase64 = Convert.ToBase64String(sealedBytes) };
        }
        finally { CryptographicOperations.ZeroMemory(contentKey); }
    }

    /// <summary>Queues a signed command for PullQueuedCommands and waits for its verified result.</summary>
    public async Task<AgentCommandResult> QueueAsync(AgentRecord record, SignedAgentCommandEnvelope envelope, CancellationToken ct)
    {
        var lease = new AgentQueuedCommandLease(Guid.NewGuid(), envelope, envelope.ExpiresAtUnixSeconds);
        var completion = new TaskCompletionSource<AgentCommandResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[lease.LeaseId] = completion;
        lock (record) record.Queue.Add(lease);
        try { return await completion.Task.WaitAsync(ct); }
        finally
        {
            pending.TryRemove(lease.LeaseId, out _);
            lock (record) record.Queue.Remove(lease);
        }
    }

    /// <summary>Hands out the oldest unexpired leases; a lease is offered again until its result is accepted.</summary>
    public AgentQueuedCommandBatch Pull(AgentRecord record, int maximum)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        lock (record)
        {
            var leases = record.Queue.Where(l => l.QueueExpiresAtUnixSeconds > now)
                .OrderBy(l => l.Command.Sequence).Take(Math.Clamp(maximum, 0, AgentOfflineQueueProtocol.MaximumBatchSize)).ToList();
            return new AgentQueuedCommandBatch(AgentOfflineQueueProtocol.Version, leases);
        }
    }

    /// <summary>Accepts a replayed result for a live lease once it verifies; an unknown lease is stale.</summary>
    public AgentQueuedResultReceipt Submit(AgentRecord record, AgentQueuedResultSubmission submission)
    {
        if (!AgentOfflineQueueProtocol.IsSupported(submission.Version)) return new(false, "AGENT_QUEUE_PROTOCOL_UNSUPPORTED");
        AgentQueuedCommandLease? lease;
        lock (record) lease = record.Queue.FirstOrDefault(l => l.LeaseId == submission.LeaseId);
        if (lease is null || !pending.TryGetValue(lease.LeaseId, out var completion)) return new(false, "AGENT_QUEUE_LEASE_STALE");
        try
        {
            completion.TrySetResult(Verify(record, lease.Command, submission.Result));
            return new(true);
        }
        catch (AgentMessageProtocolException ex)
        {
            logger.LogWarning("Rejected queued result for lease {LeaseId}: {Code}", lease.LeaseId, ex.Code);
            return new(false, ex.Code);
        }
    }

    public void Dispose() => CommandKey.Dispose();
}

/// <summary>A refusal with a wire code; the hub turns it into a HubException, the HTTP side into a 4xx.</summary>
public sealed class StandInException(string code) : Exception(code);
