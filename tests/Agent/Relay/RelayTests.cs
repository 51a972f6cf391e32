using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Agent.Transport;
using Microsoft.Extensions.Logging.Abstractions;

namespace Agent.Tests;

/// <summary>
/// Programs of this test's output folder (clm-agent and the stand-ins) run as child processes in a folder of
/// their own; all are killed and the folder removed at the end.
/// </summary>
internal sealed class ChildProcesses : IDisposable
{
    public static readonly TimeSpan Bound = TimeSpan.FromSeconds(90);
    private readonly List<Process> processes = [];

    public string Root { get; } = Directory.CreateTempSubdirectory("relay-").FullName;

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public Process Start(string assembly, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root,
        };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        processes.Add(process);
        return process;
    }

    /// <summary>Starts a stand-in and answers the rest of the first stdout line that starts with each prefix.</summary>
    public async Task<string[]> StartAndReadAsync(string assembly, string[] prefixes, params string[] args)
    {
        var found = prefixes.Select(_ => new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously)).ToArray();
        var process = Start(assembly, args);
        process.OutputDataReceived += (_, e) =>
        {
            for (var i = 0; i < prefixes.Length; i++)
                if (e.Data?.Trim() is { } line && line.StartsWith(prefixes[i])) found[i].TrySetResult(line[prefixes[i].Length..]);
        };
        process.Exited += (_, _) => Array.ForEach(found, f => f.TrySetException(new InvalidOperationException($"{assembly} exited.")));
        process.EnableRaisingEvents = true;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return await Task.WhenAll(found.Select(f => f.Task)).WaitAsync(Bound);
    }

    /// <summary>The relay stand-in over wss, piping sessions to <paramref name="target"/>: its URL and certificate pin.</summary>
    public async Task<(Uri Url, string Pin)> StartRelayAsync(string target)
    {
        var read = await StartAndReadAsync("OrbitRelay.StandIn.dll", ["Relay certificate pin (SHA-256): ", "Now listening on: "],
            "--urls", "https://127.0.0.1:0", "--Target", target);
        return (new Uri(read[1].Replace("https://", "wss://") + "/relay"), read[0]);
    }

    /// <summary>Runs one clm-agent verb to its end and answers its exit code with stdout and stderr.</summary>
    public async Task<(int Code, string Output)> RunAgentAsync(string? stdin, params string[] args)
    {
        var process = Start("clm-agent.dll", args);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (stdin is not null) await process.StandardInput.WriteLineAsync(stdin);
        process.StandardInput.Close();
        await process.WaitForExitAsync().WaitAsync(Bound);
        return (process.ExitCode, await output + await error);
    }

    public void Dispose()
    {
        foreach (var process in processes)
        {
            try { process.Kill(entireProcessTree: true); process.WaitForExit(10_000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        Directory.Delete(Root, recursive: true);
    }
}

public sealed class RelayStandInTests : IDisposable
{
    private readonly ChildProcesses children = new();

    public void Dispose() => children.Dispose();

    [Fact]
    public async Task ASessionThroughTheRelayCarriesBytesBothWaysUntilTheEndpointCloses()
    {
        using var endpoint = new TcpListener(IPAddress.Loopback, 0);
        endpoint.Start();
        var port = ((IPEndPoint)endpoint.LocalEndpoint).Port;
        var (url, pin) = await children.StartRelayAsync($"127.0.0.1:{port}");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        await using var tunnel = await OrbitTunnelSession.StartAsync(new Uri($"https://localhost:{port}/agents"), key,
            new WebSocketSatelliteRelayConnector(url, pin, NullLogger<WebSocketSatelliteRelayConnector>.Instance),
            NullLoggerFactory.Instance, default);

        var proxy = tunnel.Proxy!.GetProxy(new Uri("https://localhost/"))!;
        using var client = new TcpClient();
        await client.ConnectAsync(proxy.Host, proxy.Port);
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"CONNECT localhost:{port} HTTP/1.1\r\n\r\nping"));
        using (var hub = await endpoint.AcceptTcpClientAsync())
        {
            var received = new byte[4];
            await hub.GetStream().ReadExactlyAsync(received).AsTask().WaitAsync(ChildProcesses.Bound);
            Assert.Equal("ping", Encoding.ASCII.GetString(received));
            await hub.GetStream().WriteAsync("pong"u8.ToArray());
        }

        // The endpoint closing ends the session, and the proxy closes its client.
        Assert.Equal("HTTP/1.1 200 Connection Established\r\n\r\npong",
            await new StreamReader(client.GetStream()).ReadToEndAsync().WaitAsync(ChildProcesses.Bound));
    }
}

/// <summary>clm-agent against the control-plane and relay stand-ins, the hub reached through the relay.</summary>
public sealed class RelayEndToEndTests : IDisposable
{
    private readonly ChildProcesses children = new();
    private readonly HttpClient http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { Timeout = ChildProcesses.Bound };

    private string Config => Path.Combine(children.Root, "agent.runtime.json");

    public void Dispose()
    {
        children.Dispose();
        http.Dispose();
    }

    [Fact]
    public async Task AnAgentEnrolledWithARelayTargetAnswersCommandsThroughTheRelay()
    {
        var hubPort = ChildProcesses.FreePort();
        var (url, pin) = await children.StartRelayAsync($"127.0.0.1:{hubPort}");
        await StartControlPlaneAsync($"https://127.0.0.1:{hubPort}", "--RelayUrl", url.AbsoluteUri, "--RelayTlsPinSha256", pin);
        var agentId = await EnrollAsync();
        Assert.Equal("OrbitRelay", Relay().Mode);
        var health = await children.RunAgentAsync(null, "health-check", "--runtime-config", Config);
        Assert.True(health.Code == 0, health.Output);

        await children.StartAndReadAsync("clm-agent.dll", [], "--runtime-config", Config);
        await WaitUntilRegisteredAsync(agentId, "OrbitRelay", trialPending: false);
        using var response = await http.PostAsync($"commands/{agentId}", new StringContent(
            """{"$type":"generateCsr","DnsNames":["shop.example"],"KeyAlgorithm":"ECDSA-P256"}""", Encoding.UTF8, "application/json"));
        var result = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode && JsonDocument.Parse(result).RootElement.GetProperty("success").GetBoolean(), result);
    }

    [Fact]
    public async Task ARelayTrialCommitsOnceStableAndAnUnreachableRelayRollsBackToIt()
    {
        await StartControlPlaneAsync("https://127.0.0.1:0");
        var (url, pin) = await children.StartRelayAsync(http.BaseAddress!.Authority);
        var agentId = await EnrollAsync();
        await children.StartAndReadAsync("clm-agent.dll", [], "--runtime-config", Config);
        await WaitUntilRegisteredAsync(agentId, "DirectMtls", trialPending: false);

        await SetRelayAsync(agentId, url, pin);
        await WaitUntilRegisteredAsync(agentId, "OrbitRelay", trialPending: true);
        await WaitUntilRegisteredAsync(agentId, "OrbitRelay", trialPending: false);
        Assert.False(File.Exists(Config + ".trial"));

        var unreachable = new UriBuilder(url) { Port = ChildProcesses.FreePort() }.Uri;
        await SetRelayAsync(agentId, unreachable, pin);
        Assert.Equal(unreachable.AbsoluteUri, Relay().Url);
        for (var deadline = DateTime.UtcNow + ChildProcesses.Bound; File.Exists(Config + ".trial"); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < deadline, "The trial was not rolled back.");
        Assert.Equal(url.AbsoluteUri, Relay().Url);
        await WaitUntilRegisteredAsync(agentId, "OrbitRelay", trialPending: false);
    }

    private (string? Mode, string? Url) Relay()
    {
        var agent = JsonDocument.Parse(File.ReadAllText(Config)).RootElement.GetProperty("Agent");
        return agent.TryGetProperty("Transport", out var transport)
            ? (transport.GetProperty("Mode").GetString(), transport.GetProperty("OrbitRelay").GetProperty("RelayUrl").GetString())
            : (null, null);
    }

    private async Task StartControlPlaneAsync(string url, params string[] settings) =>
        http.BaseAddress = new Uri((await children.StartAndReadAsync("ControlPlane.StandIn.dll", ["Now listening on: "],
            ["--urls", url, "--Token", "s3cret", .. settings]))[0] + "/");

    private async Task<Guid> EnrollAsync()
    {
        var enroll = await children.RunAgentAsync("s3cret", "enroll", "--gateway", new Uri(http.BaseAddress!, "agents").AbsoluteUri,
            "--name", "web1", "--vault-directory", Path.Combine(children.Root, "vault"), "--configuration", Config,
            "--dev-trust-server", "--token-stdin");
        Assert.True(enroll.Code == 0, enroll.Output);
        return JsonDocument.Parse(File.ReadAllText(Config)).RootElement.GetProperty("Agent").GetProperty("AgentId").GetGuid();
    }

    /// <summary>
    /// The agent closes its episode as soon as the order is carried out, which may cut off the order's own
    /// result; the order's effect is what the caller checks.
    /// </summary>
    private async Task SetRelayAsync(Guid agentId, Uri url, string pin)
    {
        var command = $$$"""{"$type":"setTransport","Mode":"OrbitRelay","Relay":{"RelayUrl":"{{{url}}}","TlsPinSha256":"{{{pin}}}"}}""";
        using var _ = await http.PostAsync($"commands/{agentId}", new StringContent(command, Encoding.UTF8, "application/json"));
    }

    /// <summary>Waits until the hub lists the agent connected over <paramref name="mode"/>, declaring the trial as given.</summary>
    private async Task WaitUntilRegisteredAsync(Guid agentId, string mode, bool trialPending)
    {
        for (var deadline = DateTime.UtcNow + ChildProcesses.Bound; ; await Task.Delay(200))
        {
            var agents = JsonDocument.Parse(await http.GetStringAsync("enrolled")).RootElement.EnumerateArray();
            if (agents.Any(a => a.GetProperty("agentPublicId").GetGuid() == agentId && a.GetProperty("connected").GetBoolean()
                && a.GetProperty("transport").GetString() == mode
                && a.GetProperty("hostProfile").GetProperty("transportTrialPending").GetBoolean() == trialPending)) return;
            Assert.True(DateTime.UtcNow < deadline, $"The agent did not register over {mode} (trial pending: {trialPending}).");
        }
    }
}
