using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Agent.Handlers;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Tests;

public sealed class DeployPreflightTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    private static (CertificateMaterial Material, ExpectedCertificate Expected, string KeyPem) Issue()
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
