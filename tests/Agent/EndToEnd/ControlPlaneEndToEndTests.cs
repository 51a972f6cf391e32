using System.Diagnostics;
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
    private readonly string root = Directory.CreateTempSubdirectory("e2e-").FullName;
    private readonly List<Process> processes = [];
    private readonly HttpClient http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { Timeout = Bound };

    private string Config => Path.Combine(root, "agent.runtime.json");

    public void Dispose()
    {
        foreach (var process in processes)
        {
            try { process.Kill(entireProcessTree: true); process.WaitForExit(10_000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        http.Dispose();
        Directory.Delete(root, recursive: true);
    }

    [Fact]
    public async Task EnrolledServiceAnswersASignedGenerateCsrCommand()
    {
        await StartStandInAsync();
        var enroll = await RunAgentAsync("s3cret", Enroll());
        Assert.True(enroll.Code == 0, enroll.Output);
        var agentId = JsonDocument.Parse(File.ReadAllText(Config)).RootElement.GetProperty("Agent").GetProperty("AgentId").GetGuid();
        var health = await RunAgentAsync(null, "health-check", "--runtime-config", Config);
        Assert.True(health.Code == 0, health.Output);
        Assert.Contains(agentId.ToString(), health.Output);

        var service = Start("clm-agent.dll", "--runtime-config", Config);
        service.BeginOutputReadLine();
        service.BeginErrorReadLine();
        await WaitUntilConnectedAsync(agentId);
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
        var enroll = await RunAgentAsync("wrong", Enroll());

        Assert.Equal(1, enroll.Code);
        Assert.Contains("ENROLLMENT_TOKEN_INVALID", enroll.Output);
        Assert.False(File.Exists(Config));
        Assert.Equal("[]", await http.GetStringAsync("enrolled"));
    }

    private string[] Enroll() =>
    [
        "enroll", "--gateway", new Uri(http.BaseAddress!, "agents").AbsoluteUri, "--name", "web1",
        "--vault-directory", Path.Combine(root, "vault"), "--configuration", Config, "--dev-trust-server", "--token-stdin",
    ];

    /// <summary>Starts the stand-in on a port Kestrel picks and waits for the address it reports.</summary>
    private async Task StartStandInAsync()
    {
        var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var process = Start("ControlPlane.StandIn.dll", "--urls", "https://127.0.0.1:0", "--Token", "s3cret");
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Trim() is { } line && line.StartsWith("Now listening on: ")) listening.TrySetResult(line[18..]);
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        process.Exited += (_, _) => listening.TrySetException(new InvalidOperationException("The stand-in exited."));
        process.EnableRaisingEvents = true;
        http.BaseAddress = new Uri(await listening.Task.WaitAsync(Bound) + "/");
    }

    private async Task WaitUntilConnectedAsync(Guid agentId)
    {
        var deadline = DateTime.UtcNow + Bound;
        while (true)
        {
            var agents = JsonDocument.Parse(await http.GetStringAsync("enrolled")).RootElement.EnumerateArray();
            if (agents.Any(a => a.GetProperty("agentPublicId").GetGuid() == agentId && a.GetProperty("connected").GetBoolean())) return;
            Assert.True(DateTime.UtcNow < deadline, "The agent service did not connect.");
            Assert.False(processes[^1].HasExited, "The agent service exited.");
            await Task.Delay(200);
        }
    }

    /// <summary>Runs one clm-agent verb to its end and answers its exit code with stdout and stderr.</summary>
    private async Task<(int Code, string Output)> RunAgentAsync(string? stdin, params string[] args)
    {
        var process = Start("clm-agent.dll", args);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (stdin is not null) await process.StandardInput.WriteLineAsync(stdin);
        process.StandardInput.Close();
        await process.WaitForExitAsync().WaitAsync(Bound);
        return (process.ExitCode, await output + await error);
    }

    /// <summary>Starts a program from this test's own output folder, where both builds land.</summary>
    private Process Start(string assembly, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = root,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        processes.Add(process);
        return process;
    }
}
