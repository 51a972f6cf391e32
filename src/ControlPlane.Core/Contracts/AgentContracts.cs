using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// The agent's secret store. StoreAsync returns an "agent-vault://" reference; ResolveAsync throws
/// <see cref="KeyNotFoundException"/> when nothing is stored under the reference or name.
/// </summary>
public interface ISecretStore
{
    Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct);
    Task<string> ResolveAsync(string secretRef, CancellationToken ct);
    Task PutNamedAsync(string name, string value, CancellationToken ct);
}

/// <summary>A store that records which lease scope read or wrote each secret.</summary>
public interface IAttributedSecretStore : ISecretStore
{
    Task<string> ResolveAsync(string secretRef, SecretLeaseScope scope, CancellationToken ct);
    Task PutNamedAsync(string name, string value, SecretLeaseScope scope, CancellationToken ct);
}

/// <summary>What an installer sees of the vault: the open lease and its target's state entry.</summary>
public interface IPluginVault
{
    ISecretLease Lease { get; }
    ITargetStateEntry State { get; }
}

public interface ISecretLease
{
    Task<string> ReadAsync(string secretRef, CancellationToken ct);
}

/// <summary>One value of install state per target; null when nothing was written yet.</summary>
public interface ITargetStateEntry
{
    Task<string?> TryReadAsync(CancellationToken ct);
    Task WriteAsync(string value, CancellationToken ct);
}

public interface ITargetInstaller
{
    string TargetType { get; }
    Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct);
    Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct);
    Task ReloadAsync(TargetBinding b, CancellationToken ct);
    Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct);
    Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct);
}

public interface IConnectionTester
{
    string TargetType { get; }
    Task<ConnectionTestResult> TestAsync(ConnectionTestTarget target, CancellationToken ct);
}

/// <summary>Whether the endpoint of the binding is served by this machine.</summary>
public interface ITlsEndpointAuthority
{
    Task<bool> IsAuthoritativeEndpointAsync(TargetBinding b, CancellationToken ct);
}

/// <summary>Proves, after a rollback, that the target's own state is the checkpoint's again.</summary>
public interface IRollbackStateVerifier
{
    Task<bool> IsRollbackStateRestoredAsync(TargetBinding b, InstallBackup backup, CancellationToken ct);
}

/// <summary>Discards a checkpoint once the deploy no longer needs it.</summary>
public interface ICheckpointDisposer
{
    Task DiscardCheckpointAsync(TargetBinding b, InstallBackup backup, CancellationToken ct);
}

public interface ITargetConfigurationValidator
{
    Task<TargetConfigurationCheck> ValidateConfigurationAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct);
}

/// <summary>A checkpoint that depends on the certificate about to be installed.</summary>
public interface ICertificateScopedCheckpoint
{
    Task<InstallBackup> BackupAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct);
}

public interface ICoveredNameReporter
{
    Task<IReadOnlyList<string>> GetCoveredNamesWithoutTlsAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct);
}

public interface ITargetDiscoverer
{
    string TargetType { get; }
    Task<DiscoveryReport> DiscoverAsync(TargetBinding binding, CancellationToken ct);
}

/// <summary>Lists the endpoints a target serves at one (hostname, port).</summary>
public interface ITargetEndpointEnumerator
{
    string TargetType { get; }
    Task<IReadOnlyList<EnumeratedTargetEndpoint>> EnumerateAsync(TargetEndpointQuery query, CancellationToken ct);
}

public interface IServedEndpointObserver
{
    Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct);
}

/// <summary>One session on a remote host.</summary>
public interface IRemoteExecutor : IAsyncDisposable
{
    Task<RemoteCommandResult> RunAsync(string command, CancellationToken ct);
    Task UploadTextAsync(string remotePath, string content, bool restrictPermissions, CancellationToken ct);
    /// <summary>Null when the remote file does not exist.</summary>
    Task<string?> DownloadTextAsync(string remotePath, CancellationToken ct);
}

public interface IRemoteExecutorFactory
{
    Task<IRemoteExecutor> ConnectAsync(RemoteEndpoint endpoint, CancellationToken ct);
}

/// <summary>State of a CA order as the authority reports it.</summary>
public enum CaOrderStatus { Pending, Ready, Processing, Valid, Invalid }

public readonly record struct VaultId(string Value);
public readonly record struct Thumbprint(string Value);
public readonly record struct Hostname(string Value);

/// <summary>What the CloudVault handed back for a submission.</summary>
public sealed record VaultSubmissionResult(VaultId VaultId);

/// <summary>Outcome of one delivery; Detail never carries the channel's secret.</summary>
public sealed record DeliveryResult(bool Delivered, string? Detail);
