/*
 * Checks DeployPreflight.Check, which takes certificate material, an expected serial and SHA-256
 * thumbprint, a private key PEM and a time, and returns Passed or a failure with a detail string.
 * Issue makes a fresh self-signed P-256 certificate, and each test changes a single input to reach
 * a single detail. DeployRollbackTests reuses Issue and acts as its own installer and observer. It
 * drives DeployCertificateHandler through an install whose verification always fails, and checks
 * how the handler reports the rollback that follows.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Agent.Crypto;
using Agent.Handlers;
using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Tests;

public sealed class DeployPreflightTests
{
    /// <summary>
    /// Captured once for the whole class, so Issue's validity window and every time passed to Check
    /// are measured from the same instant.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    /// <summary>
    /// The certificate is valid from one day before Now to thirty days after it. The expected
    /// serial and thumbprint come from this same certificate, so an unchanged Expected always
    /// matches the material.
    /// </summary>
    internal static (CertificateMaterial Material, ExpectedCertificate Expected, string KeyPem) Issue()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var cert = new CertificateRequest("CN=shop.example", key, HashAlgorithmName.SHA256)
            .CreateSelfSigned(Now.AddDays(-1), Now.AddDays(30));
        return (new CertificateMaterial(cert.ExportCertificatePem(), "", "agent-vault://k"),
            new ExpectedCertificate(cert.SerialNumber, Convert.ToHexString(SHA256.HashData(cert.RawData))),
            key.ExportPkcs8PrivateKeyPem());
    }

    [Fact]
    public void PassesTheExpectedCertificateWithItsKey()
    {
        var (material, expected, key) = Issue();
        Assert.Equal(DeployPreflight.Result.Passed, DeployPreflight.Check(material, expected, key, Now));
    }

    [Fact]
    public void RefusesAKeyOfAnotherCertificate()
    {
        var (material, expected, _) = Issue();
        // A second call to Issue produces an unrelated key pair, whose key does not belong to the
        // first certificate.
        Assert.Equal("private-key-mismatch", DeployPreflight.Check(material, expected, Issue().KeyPem, Now).Detail);
    }

    [Fact]
    public void RefusesAMissingKey()
    {
        var (material, expected, _) = Issue();
        Assert.Equal("private-key-unavailable", DeployPreflight.Check(material, expected, null, Now).Detail);
    }

    [Fact]
    public void RefusesACertificateThatIsNotTheExpectedOne()
    {
        var (material, expected, key) = Issue();
        Assert.Equal("thumbprint-mismatch",
            DeployPreflight.Check(material, expected with { Sha256Thumbprint = new string('A', 64) }, key, Now).Detail);
        Assert.Equal("serial-mismatch",
            DeployPreflight.Check(material, expected with { SerialNumber = "01" }, key, Now).Detail);
    }

    [Theory]
    [InlineData(-2, "certificate-not-yet-valid")]
    [InlineData(31, "certificate-expired")]
    public void RefusesACertificateOutsideItsValidity(int days, string detail)
    {
        var (material, expected, key) = Issue();
        var result = DeployPreflight.Check(material, expected, key, Now.AddDays(days));
        Assert.False(result.Ok);
        Assert.Equal(detail, result.Detail);
    }
}

/// <summary>The deploy handler's rollback verdict over a family that records no previous thumbprint and whose endpoint serves nothing.</summary>
public sealed class DeployRollbackTests : ITargetInstaller, IServedEndpointObserver, IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("deploy-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    public string TargetType => "Unserved";
    /// <summary>
    /// The backup holds a fixed id and a null second value; install, reload and rollback do
    /// nothing.
    /// </summary>
    public Task<InstallBackup> BackupAsync(TargetBinding b, CancellationToken ct) => Task.FromResult(new InstallBackup("unserved:site", null));
    public Task InstallAsync(TargetBinding b, CertificateMaterial material, CancellationToken ct) => Task.CompletedTask;
    public Task ReloadAsync(TargetBinding b, CancellationToken ct) => Task.CompletedTask;
    public Task<VerifyResult> VerifyAsync(TargetBinding b, ExpectedCertificate expected, CancellationToken ct) =>
        Task.FromResult(new VerifyResult(false, null, "TLS probe failed (SocketException)"));
    public Task RollbackAsync(TargetBinding b, InstallBackup backup, CancellationToken ct) => Task.CompletedTask;
    /// <summary>
    /// Throws on any call.
    /// </summary>
    public Task<ServedCertificateObservation> ObserveAsync(string host, int port, CancellationToken ct) => throw new NotSupportedException();

    [Fact]
    public async Task ARollbackThatLeavesNothingServedIsNotVerified()
    {
        var (material, expected, key) = DeployPreflightTests.Issue();
        var store = new AesGcmFileSecretStore(dir);
        // The key goes into the vault, and its returned reference replaces the material's key
        // location, so the handler fetches it through SecretLeaseBroker.
        var keyRef = await store.StoreAsync("key", key, default);

        var result = await new DeployCertificateHandler([this], new SecretLeaseBroker(store), this).HandleAsync(new DeployCertificateCommand(
            new TargetBinding("agent", TargetType, "site", "127.0.0.1", 443), material with { PrivateKeyLocationRef = keyRef }, expected), default);

        Assert.False(result.Success);
        // The Rollback step itself succeeds, but RollbackVerified stays false because verification
        // still fails after rollback.
        Assert.Contains(result.Steps, s => s is { StepName: "Rollback", Success: true });
        Assert.False(result.RollbackVerified);
    }
}
