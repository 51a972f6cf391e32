using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Where a CloudVault (BYOK-G) certificate lives once it leaves us.
/// The *CloudVault is the system of record*; we submit here, pull the signed certificate back,
/// and call <see cref="ConfirmPullAsync"/> once the certificate is in our transaction so the
/// Vault marks it synced or blocked.
/// </summary>
public interface ICloudVaultAdapter
{
    /// <summary>
    /// Submits the CSR under <paramref name="certificateName"/> and returns the VaultId the
    /// Vault handed back. Throws <see cref="VaultCertificates.VaultSubmissionException"/> on any
    /// non-2xx or transport failure — never a false success.
    /// </summary>
    Task<VaultSubmissionResult> SubmitAsync(
        string provider, string certificateName, VaultCsr csr,
        CloudVaultConnection connection, CancellationToken ct = default);

    /// <summary>
    /// Proves reachability, credentials and delegation *before* any submission. Returns a
    /// structured, operator-legible result rather than throwing, so a misconfiguration shows
    /// <i>where</i> it failed — and, where the provider can say, what to do.
    /// </summary>
    Task<ConnectionTestResult> TestConnectionAsync(
        CloudVaultConnection connection, ConnectionTestTarget? target, CancellationToken ct = default);

    Task ConfirmPullAsync(
        string provider, VaultId vaultId, Thumbprint thumbprint,
        Hostname hostname, CloudVaultConnection connection,
        X509Certificate2Collection managedChain, CancellationToken ct = default);
}

/// <summary>The connection to a CloudVault. The client secret is never printed.</summary>
public sealed record CloudVaultConnection(
    string Provider, string VaultUri, string? AzureTenantId, string? ClientId, string? ClientSecret)
{
    /// <summary>
    /// Record ToString calls this method, and declaring it replaces the default member listing,
    /// which would print ClientSecret in plain text. A property added to this record appears in
    /// ToString only if it is appended here.
    /// </summary>
    private bool PrintMembers(StringBuilder builder)
    {
        // A null secret appends nothing and any other value appends "***", so output shows whether
        // a secret is set but never its value.
        builder.Append("Provider = ").Append(Provider)
            .Append(", VaultUri = ").Append(VaultUri)
            .Append(", AzureTenantId = ").Append(AzureTenantId)
            .Append(", ClientId = ").Append(ClientId)
            .Append(", ClientSecret = ").Append(ClientSecret is null ? null : "***");
        // Returning true tells ToString that members were written, so it adds the spacing before
        // the closing brace.
        return true;
    }
}

/// <summary>
/// A CSR that is the DER and nothing else — the public key and the signature. Never the private
/// key: that MUST NOT leave the server. Submit it as <see cref="CsrDer"/>; do not re-serialise —
/// the signature covers *these* bytes.
/// </summary>
public sealed record VaultCsr(string CertificateName, byte[] CsrDer);

public sealed record ConnectionTestResult(bool Ok, string Message, bool? Supported = null);

/// <summary>The on-prem endpoint to probe. The hostname the operator supplies is validated at
/// the connector before any I/O.</summary>
public sealed record ConnectionTestTarget(string? SiteName, string Hostname, int Port);
