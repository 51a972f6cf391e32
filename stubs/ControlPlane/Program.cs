// Stands in for the control plane that clm-agent enrolls with and takes commands from (not in this
// repository): HTTPS on loopback with a self-signed certificate made at start, the SignalR hub /agents, and
// the HTTP endpoints a person uses to command an agent and to serve reprofile packages.
//
// Settings (command line --Name value, or environment CLM_STANDIN_Name): Token (required), RelayUrl and
// RelayTlsPinSha256 (the relay handed out at enrollment, optional), Packages (folder served at /packages).
// Address: --urls https://127.0.0.1:PORT (default https://localhost:5099). Add ";http://127.0.0.1:PORT2" to serve
// /packages over plain HTTP: the agent fetches packages with default TLS validation, which this self-signed
// certificate does not pass, and trusts them by their CMS signature, not by the transport.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Security;
using ControlPlane.StandIn;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.AspNetCore.SignalR;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("CLM_STANDIN_").AddCommandLine(args);
var token = builder.Configuration["Token"];
if (string.IsNullOrWhiteSpace(token))
{
    Console.Error.WriteLine("The enrollment token is required: --Token VALUE or CLM_STANDIN_Token.");
    return 2;
}
var relayUrl = builder.Configuration["RelayUrl"];
builder.Services.AddSingleton(new StandInSettings(token,
    string.IsNullOrWhiteSpace(relayUrl) ? null : new AgentRelayTarget(relayUrl, builder.Configuration["RelayTlsPinSha256"] ?? ""),
    builder.Configuration["Packages"]));
builder.Services.AddSingleton<StandInControlPlane>();
// Signed results may carry up to 2 MiB of payload, Base64 on the wire.
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 4 * 1024 * 1024);

if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("https://localhost:5099");
var serverCertificate = CreateServerCertificate();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https =>
{
    https.ServerCertificate = serverCertificate;
    // Optional at TLS level so a person (and the package download) needs none; the hub requires one.
    // Agent identities are self-signed and bound by public key, not by a chain.
    https.ClientCertificateMode = ClientCertificateMode.AllowCertificate;
    https.AllowAnyClientCertificate();
}));

var app = builder.Build();
app.MapHub<AgentHub>("/agents");

// Signs one command for the agent, sends it (or queues it for PullQueuedCommands with ?queue=true),
// verifies the signed result and answers the decoded AgentCommandResult.
app.MapPost("/commands/{agentId:guid}", async (Guid agentId, bool? queue, HttpRequest request,
    StandInControlPlane plane, IHubContext<AgentHub> hub, CancellationToken ct) =>
{
    if (plane.Find(agentId) is not { } agent) return Error(404, "AGENT_UNKNOWN");
    if (agent.TunnelDisabled) return Error(409, "AGENT_TUNNEL_DISABLED");
    AgentCommand command;
    try
    {
        var body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync(ct)) as JsonObject
            ?? throw new StandInException("COMMAND_JSON_INVALID");
        // The wire form needs the discriminator first.
        if (body["$type"] is { } type) { body.Remove("$type"); body.Insert(0, "$type", type); }
        if ((string?)body["$type"] == "storeConn" && body["Connection"] is { } connection) SealConnection(plane, agent, body, connection);
        command = AgentMessageProtocol.DeserializeCommand(Encoding.UTF8.GetBytes(body.ToJsonString()));
    }
    catch (Exception ex) when (ex is JsonException or InvalidOperationException or FormatException)
    {
        return Error(400, "COMMAND_JSON_INVALID");
    }
    catch (Exception ex) when (ex is StandInException or AgentMessageProtocolException)
    {
        return Error(400, ex.Message);
    }

    var envelope = plane.Sign(agent, command);
    using var expiry = CancellationTokenSource.CreateLinkedTokenSource(ct);
    expiry.CancelAfter(TimeSpan.FromSeconds(StandInControlPlane.CommandLifetimeSeconds));
    try
    {
        if (queue == true)
        {
            if (!agent.OfflineQueue) return Error(409, "AGENT_OFFLINE_QUEUE_NOT_DECLARED");
            return Results.Json(await plane.QueueAsync(agent, envelope, expiry.Token));
        }
        if (agent.ConnectionId is not { } connectionId) return Error(409, "AGENT_NOT_CONNECTED");
        var signed = await hub.Clients.Client(connectionId)
            .InvokeAsync<SignedAgentCommandResult>("ExecuteSignedCommand", envelope, expiry.Token);
        return Results.Json(plane.Verify(agent, envelope, signed));
    }
    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
    {
        return Error(504, "COMMAND_EXPIRED_WITHOUT_RESULT");
    }
    catch (AgentMessageProtocolException ex)
    {
        return Error(502, ex.Code);
    }
    catch (Exception ex) when (ex is IOException or HubException)
    {
        return Error(502, "AGENT_INVOCATION_FAILED: " + ex.Message);
    }
});

// The kill switch: disables the agent's tunnel until DELETE lifts it, and tells its live connection to shut it.
app.MapPost("/tunnel-shutdown/{agentId:guid}", async (Guid agentId, StandInControlPlane plane, IHubContext<AgentHub> hub) =>
{
    if (plane.Find(agentId) is not { } agent) return Error(404, "AGENT_UNKNOWN");
    agent.TunnelDisabled = true;
    if (agent.ConnectionId is { } connectionId) await hub.Clients.Client(connectionId).SendAsync("TunnelShutdown");
    return Results.Accepted();
});

app.MapDelete("/tunnel-shutdown/{agentId:guid}", (Guid agentId, StandInControlPlane plane) =>
{
    if (plane.Find(agentId) is not { } agent) return Error(404, "AGENT_UNKNOWN");
    agent.TunnelDisabled = false;
    return Results.NoContent();
});

// Not under /agents: GET /agents is the hub's own transport endpoint.
app.MapGet("/enrolled", (StandInControlPlane plane) => plane.Agents.Select(a => new
{
    a.AgentPublicId, a.Name, Connected = a.ConnectionId is not null, a.TunnelDisabled, Transport = a.Transport?.Mode, a.OfflineQueue,
    a.HostProfile, CredentialKeyId = a.CredentialKey?.KeyId, QueuedCommands = a.Queue.Count, a.ActivationReports,
}));

// Reprofile packages (and their ".p7s" signatures) from the Packages folder, by plain file name.
app.MapGet("/packages/{name}", (string name, StandInControlPlane plane) =>
    plane.Settings.PackagesDirectory is { Length: > 0 } folder && name == Path.GetFileName(name) && !name.StartsWith('.') &&
    File.Exists(Path.Combine(folder, name))
        ? Results.File(Path.GetFullPath(Path.Combine(folder, name)), "application/octet-stream")
        : Results.NotFound());

app.Run();
return 0;

static IResult Error(int status, string code) => Results.Json(new { error = code }, statusCode: status);

// Replaces the plain "Connection" (with CredentialType, optional TargetPublicId and Purpose) by the
// AgentCredentialEnvelope sealed for this agent.
static void SealConnection(StandInControlPlane plane, AgentRecord agent, JsonObject body, JsonNode connection)
{
    var envelope = plane.Seal(agent,
        (string?)body["VaultKey"] ?? throw new StandInException("VAULT_KEY_REQUIRED"),
        (string?)body["CredentialType"] ?? throw new StandInException("CREDENTIAL_TYPE_REQUIRED"),
        body["TargetPublicId"] is { } target ? Guid.Parse((string)target!) : Guid.NewGuid(),
        (string?)body["Purpose"] ?? "target-connection:create",
        Encoding.UTF8.GetBytes(connection.ToJsonString()));
    foreach (var plain in new[] { "Connection", "CredentialType", "TargetPublicId", "Purpose" }) body.Remove(plain);
    body["Envelope"] = JsonSerializer.SerializeToNode(envelope);
}

static X509Certificate2 CreateServerCertificate()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    names.AddIpAddress(IPAddress.IPv6Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
    var now = DateTimeOffset.UtcNow;
    using var created = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));
    // Reloaded from PKCS#12 so the key is usable by TLS on every platform.
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
}
