using System.Diagnostics;
using System.Text.Json;
using System.Xml.Linq;
using Agent.Installers.AwsAcm;

namespace Agent.Installers.Tests;

/// <summary>
/// The AWS ACM installer and AcmClient (through stubs/AwsSdk, at AWS_ENDPOINT_URL) against a moto_server this
/// test starts on a free loopback port with IAM authentication switched on: only the key made here passes.
/// </summary>
public sealed class AwsAcmInstallerTests : IAsyncLifetime
{
    private readonly FakeVault vault = new();
    private Process? moto;
    private AwsAcmTargetInstaller Sut => new(new AcmClient(), vault);

    public async Task InitializeAsync()
    {
        var url = $"http://127.0.0.1:{Agent.Tests.ChildProcesses.FreePort()}/";
        moto = Process.Start(new ProcessStartInfo("moto_server", ["-H", "127.0.0.1", "-p", new Uri(url).Port.ToString()])
            { RedirectStandardOutput = true, RedirectStandardError = true })!;
        Environment.SetEnvironmentVariable("AWS_ENDPOINT_URL", url);
        using var http = new HttpClient { BaseAddress = new Uri(url) };
        // Until authentication is on, moto takes any signature; the credential scope sends the call to IAM.
        http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization",
            "AWS4-HMAC-SHA256 Credential=AKIAIOSFODNN7EXAMPLE/20260101/us-east-1/iam/aws4_request, SignedHeaders=host, Signature=0");
        async Task<XElement> Iam(string query)
        {
            for (var attempt = 0; ; attempt++)
            {
                try { return XElement.Parse(await http.GetStringAsync("?Version=2010-05-08&UserName=clm&Action=" + query)); }
                catch (HttpRequestException) when (attempt < 100 && !moto.HasExited) { await Task.Delay(200); }
            }
        }
        await Iam("CreateUser");
        await Iam("PutUserPolicy&PolicyName=acm&PolicyDocument=" +
            Uri.EscapeDataString("""{"Version":"2012-10-17","Statement":[{"Effect":"Allow","Action":"acm:*","Resource":"*"}]}"""));
        var key = (await Iam("CreateAccessKey")).Descendants().ToDictionary(e => e.Name.LocalName, e => e.Value);
        foreach (var (site, secret) in new[] { ("web", key["SecretAccessKey"]), ("bad", "wrong") })
            vault.With("aws-acm-conn:" + site, JsonSerializer.Serialize(new AwsAcmConnection("eu-west-1", key["AccessKeyId"], secret)));
        (await http.PostAsync("moto-api/reset-auth", new StringContent("0"))).EnsureSuccessStatusCode();
    }

    public Task DisposeAsync()
    {
        moto?.Kill(entireProcessTree: true);
        moto?.Dispose();
        return Task.CompletedTask;
    }

    [Fact]
    public Task TestConnListsCertificatesAndAWrongSecretIsRefused() =>
        ApplianceFixture.AssertAcceptedThenRefusedAsync(Sut, "SignatureDoesNotMatch");

    /// <summary>The first deploy imports a new ARN, the next re-imports into it; Verify reads ACM back each time.</summary>
    [Fact]
    public async Task DeployImportsIntoAcmAndTheNextOneReusesTheArn()
    {
        var site = new ControlPlane.Core.Contracts.Models.TargetBinding("agent", "AWS-ACM", "web", "127.0.0.1", 443);
        string? arn = null;
        foreach (var cert in new[] { TestCertificate.Create(vault), TestCertificate.Create(vault) })
        {
            await Sut.BackupAsync(site, default);
            await Sut.InstallAsync(site, cert.Material, default);
            Assert.True((await Sut.VerifyAsync(site, new("", cert.Sha256), default)).Success);
            Assert.Equal(arn ??= vault.StateValue, vault.StateValue);
        }
    }
}
