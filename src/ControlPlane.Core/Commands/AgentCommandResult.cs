/*
 * Immutable records that carry data between the control plane and an agent: a probe's request and
 * latency tally, a target's stored connection settings with credentials kept in encrypted form, a
 * certificate bundle to install into a managed store, and the agent's result for one command. Each
 * record takes its values only through constructors and does no validation of its own. Shorter
 * constructor overloads chain to the full ones and supply fixed defaults. The command result adds
 * optional facts through init-only properties, which stay null or false unless a handler sets
 * them.
 */
using ControlPlane.Core.Discovery;

namespace ControlPlane.Core.Commands;

/// <summary>
/// Counts for one probe path: how many requests were sent, how many succeeded and their mean
/// latency in milliseconds.
/// </summary>
public sealed record ReaderEndpointTest(
    string ProbePath,
    int RequestCount,
    int SuccessfulResponses,
    int AverageLatencyMs);

/// <summary>
/// Username and password are held exactly as given, still encrypted, next to the KeyReference
/// string. Nothing here decrypts or checks them.
/// </summary>
public sealed record StoredTargetConnection
{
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
    /// Chains to the full constructor with TargetKind.SqlServer and port 1433. For example, a call
    /// that passes only a host and a database name yields a SQL Server target on port 1433.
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

/// <summary>
/// Only the leaf PEM, store type, store path and alias are required. Chain PEMs, passwords, backup
/// retention and the PowerShell flag are optional and default to null or false.
/// </summary>
public sealed record CertificateBundleDeployment
{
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
    /// A nine-argument call ending in a bool binds to this overload, because the full constructor's
    /// ninth parameter is a string. It pins PrivateKeyPassword and BackupRetention to null.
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

/// <summary>
/// What the agent returns for one command: success or an error code, the steps it ran and what the
/// command reports. Handlers add their own facts with with-expressions on Ok or Fail.
/// </summary>
public sealed record AgentCommandResult
{
    /// <summary>
    /// Steps must not be null and the constructor throws ArgumentNullException otherwise. Success
    /// and Error are not checked against each other.
    /// </summary>
    public AgentCommandResult(bool success, string? error, IReadOnlyList<AgentStepResult> steps)
    {
        Success = success;
        Error = error;
        Steps = steps ?? throw new ArgumentNullException(nameof(steps));
    }

    /// <summary>
    /// With no arguments the params array is empty, not null, so Ok() passes the null check and
    /// reports no steps and no error.
    /// </summary>
    public static AgentCommandResult Ok(params AgentStepResult[] steps) => new(true, null, steps);

    /// <summary>
    /// An explicit null in place of the steps, as in Fail("code", null), passes a null array and
    /// makes the constructor throw.
    /// </summary>
    public static AgentCommandResult Fail(string error, params AgentStepResult[] steps) => new(false, error, steps);

    public bool Success { get; }
    public string? Error { get; }
    public IReadOnlyList<AgentStepResult> Steps { get; }
    /// <summary>
    /// This and the init-only properties below are optional. They are null or false unless a
    /// handler sets them, so readers must allow for their absence.
    /// </summary>
    public string? PayloadJson { get; init; }
    public string? BackupReference { get; init; }
    public bool CheckpointVerified { get; init; }
    public bool RollbackVerified { get; init; }
    public bool RequiresManualIntervention { get; init; }
    public string? ManualInterventionReason { get; init; }
    public ObservedTargetEndpoint? ObservedEndpoint { get; init; }
    public IReadOnlyList<string>? CoveredNamesWithoutTls { get; init; }
}
