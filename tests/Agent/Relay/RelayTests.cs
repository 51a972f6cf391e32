/*
 * Exercises the relay transport end to end with child processes started by ChildProcesses.
 * RelayStandInTests opens an OrbitTunnelSession through a relay that forwards to a local TCP
 * listener, and checks that a CONNECT through the session's proxy carries bytes both ways.
 * RelayEndToEndTests starts a control plane and a relay, then enrolls and runs clm-agent. It
 * checks through the control plane's HTTP API that the agent answers commands over the relay, that
 * a relay trial commits once stable, and that an unreachable relay rolls it back. Relay reads the
 * agent's transport from its runtime config file after each step.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Agent.Transport;
using Microsoft.Extensions.Logging.Abstractions;

namespace Agent.Tests;

public sealed class RelayStandInTests : IDisposable
{
    private readonly ChildProcesses children = new();

    public void Dispose() => children.Dispose();

    [Fact]
    public async Task ASessionThroughTheRelayCarriesBytesBothWaysUntilTheEndpointCloses()
    {
        // Port 0 lets the OS pick a free port; this listener is the endpoint the relay forwards
        // sessions to.
        using var endpoint = new TcpListener(IPAddress.Loopback, 0);
        endpoint.Start();
        var port = ((IPEndPoint)endpoint.LocalEndpoint).Port;
        var (url, pin) = await children.StartRelayAsync($"127.0.0.1:{port}");
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The hub URI uses the listener's port, so the proxy's CONNECT target and the relay's
        // forward target are the same endpoint.
        await using var tunnel = await OrbitTunnelSession.StartAsync(new Uri($"https://localhost:{port}/agents"), key,
            new WebSocketSatelliteRelayConnector(url, pin, NullLogger<WebSocketSatelliteRelayConnector>.Instance),
            NullLoggerFactory.Instance, default);

        var proxy = tunnel.Proxy!.GetProxy(new Uri("https://localhost/"))!;
        using var client = new TcpClient();
        await client.ConnectAsync(proxy.Host, proxy.Port);
        // The bytes after the blank line are sent in the same write as the header and must be
        // tunnelled as payload.
        await client.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"CONNECT localhost:{port} HTTP/1.1\r\n\r\nping"));
        // Leaving this block closes the endpoint's socket after "pong", which is what ends the
        // session.
        using (var hub = await endpoint.AcceptTcpClientAsync())
        {
            var received = new byte[4];
            // Bounded by ChildProcesses.Bound, so a stalled relay fails the test instead of
            // hanging it.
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
    /// <summary>
    /// The client timeout uses the same bound as the child processes, so a stuck child fails the
    /// request.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    }) { Timeout = ChildProcesses.Bound };

    /// <summary>
    /// Enrollment writes this file, and a pending trial is marked by a sibling file with a ".trial"
    /// suffix.
    /// </summary>
    private string Config => Path.Combine(children.Root, "agent.runtime.json");

    public void Dispose()
    {
        children.Dispose();
        http.Dispose();
    }

    [Fact]
    public async Task AnAgentEnrolledWithARelayTargetAnswersCommandsThroughTheRelay()
    {
        // A free port is reserved up front so the relay can be pointed at the control plane before
        // the control plane starts.
        var hubPort = ChildProcesses.FreePort();
        var (url, pin) = await children.StartRelayAsync($"127.0.0.1:{hubPort}");
        // The control plane receives the relay URL and pin so that enrollment hands the agent a
        // relay target.
        await StartControlPlaneAsync($"https://127.0.0.1:{hubPort}", "--RelayUrl", url.AbsoluteUri, "--RelayTlsPinSha256", pin);
        var agentId = await children.EnrollAsync(new Uri(http.BaseAddress!, "agents"), Config);
        Assert.Equal("OrbitRelay", Relay().Mode);
        var health = await children.RunAgentAsync(null, "health-check", "--runtime-config", Config);
        // A nonzero exit code fails the test with the process output as the message.
        Assert.True(health.Code == 0, health.Output);

        await children.StartAndReadAsync("clm-agent.dll", [], "--runtime-config", Config);
        // The relay from enrollment is not a trial, so the agent must register with no trial
        // pending.
        await WaitUntilRegisteredAsync(agentId, "OrbitRelay", trialPending: false);
        // The body is a polymorphic JSON command chosen by "$type"; the test requires both a 2xx
        // status and success true.
        using var response = await http.PostAsync($"commands/{agentId}", new StringContent(
            """{"$type":"generateCsr","DnsNames":["shop.example"],"KeyAlgorithm":"ECDSA-P256"}""", Encoding.UTF8, "application/json"));
        var result = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode && JsonDocument.Parse(result).RootElement.GetProperty("success").GetBoolean(), result);
    }

    [Fact]
    public async Task ARelayTrialCommitsOnceStableAndAnUnreachableRelayRollsBackToIt()
    {
        // Port 0 means the real address is known only from the control plane's log line, so the
        // relay is started afterwards and targets BaseAddress.Authority.
        await StartControlPlaneAsync("https://127.0.0.1:0");
        var (url, pin) = await children.StartRelayAsync(http.BaseAddress!.Authority);
        var agentId = await children.EnrollAsync(new Uri(http.BaseAddress!, "agents"), Config);
        await children.StartAndReadAsync("clm-agent.dll", [], "--runtime-config", Config);
        await WaitUntilRegisteredAsync(agentId, "DirectMtls", trialPending: false);

        await SetRelayAsync(agentId, url, pin);
        // The agent first registers over the relay with the trial pending, then again once it has
        // committed.
        await WaitUntilRegisteredAsync(agentId, "OrbitRelay", trialPending: true);
        await WaitUntilRegisteredAsync(agentId, "OrbitRelay", trialPending: false);
        Assert.False(File.Exists(Config + ".trial"));

        // Same relay URL with a freshly reserved port that nothing listens on.
        var unreachable = new UriBuilder(url) { Port = ChildProcesses.FreePort() }.Uri;
        await SetRelayAsync(agentId, unreachable, pin);
        // The new URL is written to the config at once, before the agent has tried it.
        Assert.Equal(unreachable.AbsoluteUri, Relay().Url);
        // Polls every 200 ms until the trial file disappears, and fails once Bound has passed.
        for (var deadline = DateTime.UtcNow + ChildProcesses.Bound; File.Exists(Config + ".trial"); await Task.Delay(200))
            Assert.True(DateTime.UtcNow < deadline, "The trial was not rolled back.");
        // Rolling back restores the previous relay URL that had been committed.
        Assert.Equal(url.AbsoluteUri, Relay().Url);
        await WaitUntilRegisteredAsync(agentId, "OrbitRelay", trialPending: false);
    }

    /// <summary>
    /// Returns (null, null) when the config has no Transport section.
    /// </summary>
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

    /// <summary>
    /// The agent closes its episode as soon as the order is carried out, which may cut off the order's own
    /// result; the order's effect is what the caller checks.
    /// </summary>
    private async Task SetRelayAsync(Guid agentId, Uri url, string pin)
    {
        // The triple-dollar raw string keeps the JSON braces literal, while {{{ }}} interpolates
        // the URL and pin.
        var command = $$$"""{"$type":"setTransport","Mode":"OrbitRelay","Relay":{"RelayUrl":"{{{url}}}","TlsPinSha256":"{{{pin}}}"}}""";
        using var _ = await http.PostAsync($"commands/{agentId}", new StringContent(command, Encoding.UTF8, "application/json"));
    }

    /// <summary>Waits until the hub lists the agent connected over <paramref name="mode"/>, declaring the trial as given.</summary>
    private Task WaitUntilRegisteredAsync(Guid agentId, string mode, bool trialPending) => AgentService.WaitUntilAsync(http, agentId,
        a => a.GetProperty("connected").GetBoolean() && a.GetProperty("transport").GetString() == mode
            && a.GetProperty("hostProfile").GetProperty("transportTrialPending").GetBoolean() == trialPending,
        $"The agent did not register over {mode} (trial pending: {trialPending}).");
}
