using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace Agent.Tests;

/// <summary>
/// The built clm-agent against the control-plane stand-in, both as child processes on a free loopback port:
/// enroll, health-check, then the service answering one signed command.
/// </summary>
public sealed class ControlPlaneEndToEndTests : IDisposable
{
    private static readonly TimeSpan Bound = TimeSpan.FromSeconds(60);
    private readonly ChildProcesses children = new();
    private readonly HttpClient http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { Timeout = Bound };

    private string Config => Path.Combine(children.Root, "agent.runtime.json");

    public void Dispose()
    {
        children.Dispose();
        http.Dispose();
    }

    [Fact]
    public async Task EnrolledServiceAnswersASignedGenerateCsrCommand()
    {
        await StartStandInAsync();
        var enroll = await children.RunAgentAsync("s3cret", Enroll());
        Assert.True(enroll.Code == 0, enroll.Output);
        var agentId = JsonDocument.Parse(File.ReadAllText(Config)).RootElement.GetProperty("Agent").GetProperty("AgentId").GetGuid();
        var health = await children.RunAgentAsync(null, "health-check", "--runtime-config", Config);
        Assert.True(health.Code == 0, health.Output);
        Assert.Contains(agentId.ToString(), health.Output);

        var service = children.Start("clm-agent.dll", "--runtime-config", Config);
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        await WaitUntilConnectedAsync(agentId, service);
        using var response = await http.PostAsync($"commands/{agentId}", new StringContent(
            """{"$type":"generateCsr","DnsNames":["shop.example"],"KeyAlgorithm":"ECDSA-P256"}""", Encoding.UTF8, "application/json"));
        var result = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        Assert.True(response.IsSuccessStatusCode, result.ToString());
        Assert.True(result.GetProperty("success").GetBoolean(), result.ToString());
        var payload = JsonDocument.Parse(result.GetProperty("payloadJson").GetString()!).RootElement;
        var csr = CertificateRequest.LoadSigningRequestPem(payload.GetProperty("csrPem").GetString()!, HashAlgorithmName.SHA256);
        Assert.Equal("CN=shop.example", csr.SubjectName.Name);
    }

    [Fact]
    public async Task WrongTokenIsRefusedAndNothingIsWritten()
    {
        await StartStandInAsync();
        var enroll = await children.RunAgentAsync("wrong", Enroll());

        Assert.Equal(1, enroll.Code);
        Assert.Contains("ENROLLMENT_TOKEN_INVALID", enroll.Output);
        Assert.False(File.Exists(Config));
        Assert.Equal("[]", await http.GetStringAsync("enrolled"));
    }

    private string[] Enroll() =>
    [
        "enroll", "--gateway", new Uri(http.BaseAddress!, "agents").AbsoluteUri, "--name", "web1",
        "--vault-directory", Path.Combine(children.Root, "vault"), "--configuration", Config, "--dev-trust-server", "--token-stdin",
    ];

    /// <summary>Starts the stand-in on a port Kestrel picks and waits for the address it reports.</summary>
    private async Task StartStandInAsync() =>
        http.BaseAddress = new Uri((await children.StartAndReadAsync("ControlPlane.StandIn.dll", ["Now listening on: "],
            "--urls", "https://127.0.0.1:0", "--Token", "s3cret"))[0] + "/");

    private async Task WaitUntilConnectedAsync(Guid agentId, System.Diagnostics.Process service)
    {
        for (var deadline = DateTime.UtcNow + Bound; ; await Task.Delay(200))
        {
            var agents = JsonDocument.Parse(await http.GetStringAsync("enrolled")).RootElement.EnumerateArray();
            if (agents.Any(a => a.GetProperty("agentPublicId").GetGuid() == agentId && a.GetProperty("connected").GetBoolean())) return;
            Assert.True(DateTime.UtcNow < deadline, "The agent service did not connect.");
            Assert.False(service.HasExited, "The agent service exited.");
        }
    }
}
