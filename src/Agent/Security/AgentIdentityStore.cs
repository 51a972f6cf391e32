/*
 * Keeps one self-signed ECDSA P-256 certificate in the secret store as the string
 * "v1.password.base64pfx", loading it or creating it on first use. GetOrCreateAsync holds a
 * process-wide semaphore across the read and the create, while LoadRequiredAsync reads without it
 * and never creates. Both paths go through Load, which checks the format, decodes the PKCS#12 data
 * and rejects certificates without a private key or failing the usability policy.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

/// <summary>
/// Durable mTLS client identity. One semaphore serializes lazy creation so
/// parallel work cannot mint multiple identities.
/// </summary>
public sealed class AgentIdentityStore
{
    public const string SecretName = "agent.identity.v1";
    private const string PayloadVersion = "v1";
    private readonly ISecretStore _secrets;
    /// <summary>
    /// Static, so every instance in the process shares this one lock, not just calls on the same
    /// store.
    /// </summary>
    private static readonly SemaphoreSlim IdentityLock = new(1, 1);

    public AgentIdentityStore(ISecretStore secrets) => _secrets = secrets;

    public async Task<X509Certificate2> GetOrCreateAsync(
        CancellationToken ct)
    {
        // Waiting happens before the try, so a cancelled wait never reaches the Release in
        // finally.
        await IdentityLock.WaitAsync(ct);
        try
        {
            var payload = await _secrets.ResolveAsync(SecretName, ct);
            return Load(payload);
        }
        catch (KeyNotFoundException)
        {
            // Only a missing secret triggers creation; a corrupt or expired payload throws from
            // Load and is left in place, not overwritten.
            return await CreateAndStoreAsync(ct);
        }
        finally
        {
            IdentityLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock, so it can run while GetOrCreateAsync is still creating and then fail with the
    /// missing-identity error.
    /// </summary>
    public async Task<X509Certificate2> LoadRequiredAsync(
        CancellationToken ct)
    {
        try
        {
            var payload = await _secrets.ResolveAsync(SecretName, ct);
            return Load(payload);
        }
        catch (KeyNotFoundException ex)
        {
            throw new InvalidOperationException(
                "Agent identity is missing from the local vault. " +
                "Run the enrollment command first.", ex);
        }
    }

    private async Task<X509Certificate2> CreateAndStoreAsync(
        CancellationToken ct)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var generated = MakeCertificate(key);
        // 32 random bytes give a 44-character Base64 password, which is stored inside the payload
        // beside the PFX it protects.
        var password = Convert.ToBase64String(
            RandomNumberGenerator.GetBytes(32));
        var pfx = generated.Export(X509ContentType.Pfx, password);
        try
        {
            var payload = string.Join('.', PayloadVersion, password,
                Convert.ToBase64String(pfx));
            await _secrets.PutNamedAsync(SecretName, payload, ct);
            return Load(payload);
        }
        finally
        {
            // Clears the exported bytes whether storing or loading succeeded or threw.
            CryptographicOperations.ZeroMemory(pfx);
        }
    }

    private static X509Certificate2 MakeCertificate(ECDsa key)
    {
        var request = new CertificateRequest(
            new X500DistinguishedName("CN=CLM Agent Identity"),
            key, HashAlgorithmName.SHA256);
        request.CertificateExtensions.Add(
            new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.2") }, true));
        request.CertificateExtensions.Add(
            new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var now = DateTimeOffset.UtcNow;
        // Valid from five minutes before now for 365 days; Load later rejects it once the policy
        // finds it unusable.
        return request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(365));
    }

    /// <summary>
    /// Off Windows the private key is kept only in memory, not persisted by the platform.
    /// </summary>
    private static X509KeyStorageFlags StorageFlags =>
        OperatingSystem.IsWindows()
            ? X509KeyStorageFlags.DefaultKeySet
            : X509KeyStorageFlags.EphemeralKeySet;

    private static X509Certificate2 Load(string payload)
    {
        // Base64 never contains '.', so version and password split cleanly and the third part
        // holds the whole encoded PFX.
        var parts = payload.Split('.', 3);
        if (parts.Length != 3 ||
            !string.Equals(parts[0], PayloadVersion, StringComparison.Ordinal))
            throw new CryptographicException(
                "The local agent identity has an unsupported format.");
        byte[] pfx;
        try { pfx = Convert.FromBase64String(parts[2]); }
        catch (FormatException ex)
        {
            throw new CryptographicException(
                "The local agent identity is corrupt.", ex);
        }
        try
        {
            var cert = X509CertificateLoader.LoadPkcs12(pfx, parts[1],
                StorageFlags,
                null);
            if (!cert.HasPrivateKey || !AgentIdentityCertificatePolicy.IsUsable(
                cert, DateTimeOffset.UtcNow))
            {
                // Disposed before throwing because the caller never receives the rejected
                // certificate.
                cert.Dispose();
                throw new CryptographicException(
                    "The local agent identity is invalid or expired.");
            }
            return cert;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(pfx);
        }
    }
}
