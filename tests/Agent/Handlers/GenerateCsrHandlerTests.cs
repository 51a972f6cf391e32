/*
 * Checks GenerateCsrHandler. A valid request returns a CSR whose SAN lists the requested DNS
 * names, and the matching private key stays in the AES-GCM file vault, referenced by location
 * rather than placed in the payload. An unusable algorithm or an empty name list must fail without
 * writing anything to the vault directory.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Agent.Crypto;
using Agent.Handlers;
using ControlPlane.Core.Commands;

namespace Agent.Tests;

public sealed class GenerateCsrHandlerTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("vault-").FullName;

    public void Dispose() => Directory.Delete(dir, recursive: true);

    [Fact]
    public async Task ReturnsTheCsrAndKeepsTheKeyInTheVault()
    {
        var vault = new AesGcmFileSecretStore(dir);
        var result = await new GenerateCsrHandler(vault)
            .HandleAsync(new GenerateCsrCommand(["shop.example", "www.shop.example"], "ECDSA-P256"), default);

        Assert.True(result.Success);
        Assert.DoesNotContain("PRIVATE KEY", result.PayloadJson);
        var payload = JsonDocument.Parse(result.PayloadJson!).RootElement;
        // UnsafeLoadCertificateExtensions is required so that the requested extensions, including
        // the SAN, are loaded and can be read.
        var csr = CertificateRequest.LoadSigningRequestPem(payload.GetProperty("csrPem").GetString()!, HashAlgorithmName.SHA256,
            CertificateRequestLoadOptions.UnsafeLoadCertificateExtensions);
        var san = new X509SubjectAlternativeNameExtension(csr.CertificateExtensions.Single(e => e.Oid!.Value == "2.5.29.17").RawData);
        Assert.Equal(["shop.example", "www.shop.example"], san.EnumerateDnsNames());

        using var key = ECDsa.Create();
        // Resolving the returned reference and comparing the public key infos proves that the
        // vault key is the one the CSR was signed for.
        key.ImportFromPem(await vault.ResolveAsync(payload.GetProperty("privateKeyLocationRef").GetString()!, default));
        Assert.Equal(csr.PublicKey.ExportSubjectPublicKeyInfo(), key.ExportSubjectPublicKeyInfo());
    }

    [Theory]
    [InlineData("DSA-1024", "shop.example")]
    [InlineData("ECDSA-P256", null)]
    public async Task FailsWithoutAnAlgorithmOrNameItCanUse(string algorithm, string? name)
    {
        var result = await new GenerateCsrHandler(new AesGcmFileSecretStore(dir))
            .HandleAsync(new GenerateCsrCommand(name is null ? [] : [name], algorithm), default);

        Assert.False(result.Success);
        // An empty directory shows that the handler failed before storing any key material.
        Assert.Empty(Directory.EnumerateFiles(dir));
    }
}
