using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using ControlPlane.Core.Discovery;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Commands;

/// <summary>
/// This is a positional record, so its equality and deconstruction follow the parameter order.
/// Reordering the parameters changes both.
/// </summary>
public sealed record ReaderEndpointTest(
    string ProbePath,
    int RequestCount,
    int SuccessfulResponses,
    int AverageLatencyMs);

/// <summary>
/// Record equality compares every property, including the encrypted credentials and key reference.
/// Two connections to the same host are equal only if those match too.
/// </summary>
public sealed record StoredTargetConnection
{
    /// <summary>
    /// Every value is stored exactly as given, with no range or null checks. Timeouts, retry counts
    /// and ports are passed through unchanged, including zero or negative values.
    /// </summary>
    public StoredTargetConnection(
        Guid targetId,
        TargetKind targetKind,
        string hostname,
        int port,
        string databaseName,
        string authenticationMode,
        string encryptedUsername,
        string encryptedPassword,
        string keyReference,
        bool encrypt,
        bool trustServerCertificate,
        int connectTimeoutSeconds,
        int commandTimeoutSeconds,
        int retryAttempts,
        int retryDelaySeconds)
    {
        TargetId = targetId;
        TargetKind = targetKind;
        Hostname = hostname;
        Port = port;
        DatabaseName = databaseName;
        AuthenticationMode = authenticationMode;
        EncryptedUsername = encryptedUsername;
        EncryptedPassword = encryptedPassword;
        KeyReference = keyReference;
        Encrypt = encrypt;
        TrustServerCertificate = trustServerCertificate;
        ConnectTimeoutSeconds = connectTimeoutSeconds;
        CommandTimeoutSeconds = commandTimeoutSeconds;
        RetryAttempts = retryAttempts;
        RetryDelaySeconds = retryDelaySeconds;
    }

    /// <summary>
    /// This overload always sets the target kind to SqlServer and the port to 1433, so callers that
    /// omit them get those values. Adding a non-default target kind needs the full constructor.
    /// </summary>
    public StoredTargetConnection(
        Guid targetId,
        string hostname,
        string databaseName,
        string authenticationMode,
        string encryptedUsername,
        string encryptedPassword,
        string keyReference,
        bool encrypt,
        bool trustServerCertificate,
        int connectTimeoutSeconds,
        int commandTimeoutSeconds,
        int retryAttempts,
        int retryDelaySeconds)
        : this(
            targetId,
            Discovery.TargetKind.SqlServer,
            hostname,
            1433,
            databaseName,
            authenticationMode,
            encryptedUsername,
            encryptedPassword,
            keyReference,
            encrypt,
            trustServerCertificate,
            connectTimeoutSeconds,
            commandTimeoutSeconds,
            retryAttempts,
            retryDelaySeconds)
    {
    }

    public Guid TargetId { get; }
    public TargetKind TargetKind { get; }
    public string Hostname { get; }
    public int Port { get; }
    public string DatabaseName { get; }
    public string AuthenticationMode { get; }
    public string EncryptedUsername { get; }
    public string EncryptedPassword { get; }
    public string KeyReference { get; }
    public bool Encrypt { get; }
    public bool TrustServerCertificate { get; }
    public int ConnectTimeoutSeconds { get; }
    public int CommandTimeoutSeconds { get; }
    public int RetryAttempts { get; }
    public int RetryDelaySeconds { get; }
}

public sealed record CertificateBundleDeployment
{
    /// <summary>
    /// Only the leaf certificate, store type, store path and alias are required. Omitted chain
    /// parts, passwords and retention stay null, and the bridge preference defaults to false.
    /// </summary>
    public CertificateBundleDeployment(
        string leafPem,
        string? privateKeyPem,
        ManagedCertificateStoreType storeType,
        string storePath,
        string certificateAlias,
        string? intermediatePem = null,
        string? rootPem = null,
        string? keystorePassword = null,
        string? privateKeyPassword = null,
        TimeSpan? backupRetention = null,
        bool preferPowerShellBridge = false)
    {
        LeafPem = leafPem;
        PrivateKeyPem = privateKeyPem;
        IntermediatePem = intermediatePem;
        RootPem = rootPem;
        StoreType = storeType;
        StorePath = storePath;
        CertificateAlias = certificateAlias;
        KeystorePassword = keystorePassword;
        PrivateKeyPassword = privateKeyPassword;
        BackupRetention = backupRetention;
        PreferPowerShellBridge = preferPowerShellBridge;
    }

    /// <summary>
    /// Unlike the main constructor, this overload requires a non-nullable private key. It always
    /// leaves the private key password and backup retention null.
    /// </summary>
    public CertificateBundleDeployment(
        string leafPem,
        string privateKeyPem,
        ManagedCertificateStoreType storeType,
        string storePath,
        string certificateAlias,
        string? intermediatePem,
        string? rootPem,
        string? keystorePassword,
        bool preferPowerShellBridge)
        : this(
            leafPem,
            privateKeyPem,
            storeType,
            storePath,
            certificateAlias,
            intermediatePem,
            rootPem,
            keystorePassword,
            privateKeyPassword: null,
            backupRetention: null,
            preferPowerShellBridge)
    {
    }

    public string LeafPem { get; }
    public string? PrivateKeyPem { get; }
    public string? IntermediatePem { get; }
    public string? RootPem { get; }
    public ManagedCertificateStoreType StoreType { get; }
    public string StorePath { get; }
    public string CertificateAlias { get; }
    public string? KeystorePassword { get; }
    public string? PrivateKeyPassword { get; }
    public TimeSpan? BackupRetention { get; }
    public bool PreferPowerShellBridge { get; }
}

public sealed record AgentCommandResult
{
    /// <summary>
    /// This builds the outcome in place, so it is subject to the same null check as passing an
    /// outcome directly.
    /// </summary>
    public AgentCommandResult(
        string status,
        AgentCommandPhase phase,
        string? errorMessage = null,
        Utf8JsonPayload? resultPayload = null)
        : this(new AgentCommandOutcome(status, phase, errorMessage, resultPayload))
    {
    }

    public AgentCommandResult(AgentCommandOutcome outcome)
    {
        // A null outcome fails here with ArgumentNullException, so Outcome is never null
        // afterwards and the forwarding properties below cannot throw.
        Outcome = outcome ?? throw new ArgumentNullException(nameof(outcome));
    }

    public AgentCommandOutcome Outcome { get; }

    /// <summary>
    /// These properties read through to Outcome rather than holding their own copies. Record
    /// equality and with-expressions therefore act on the single Outcome value.
    /// </summary>
    public string Status => Outcome.Status;
    public AgentCommandPhase Phase => Outcome.Phase;
    public string? ErrorMessage => Outcome.ErrorMessage;
    public Utf8JsonPayload? ResultPayload => Outcome.ResultPayload;
}
