// Stands in for the Orbit relay that clm-agent joins when its transport is OrbitRelay (not in this repository):
// a WebSocket endpoint on loopback, ws:// and wss:// with a self-signed certificate made at start, that does the
// relay's side of the handshake, grants tickets for one peer (the hub) and pipes each session to the hub's TCP port.
//
// Settings (command line --Name value, or environment CLM_RELAY_Name): Target (required, the hub's IP:PORT, e.g.
// 127.0.0.1:5199), PinFile (optional, a file the certificate pin is written to). Address: --urls, e.g.
// "http://127.0.0.1:6120;https://127.0.0.1:6121"; a WebSocket on any path is a satellite joining. The pin (hex
// SHA-256 of the certificate, the form OrbitRelayCertificatePin checks) is printed at start.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Orbit.Transport.Channels;
using Orbit.Transport.Protocol;
using OrbitRelay.StandIn;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddEnvironmentVariables("CLM_RELAY_").AddCommandLine(args);
if (!IPEndPoint.TryParse(builder.Configuration["Target"] ?? "", out var target) || target.Port == 0)
{
    Console.Error.WriteLine("The hub's address is required: --Target IP:PORT or CLM_RELAY_Target.");
    return 2;
}

var certificate = CreateServerCertificate();
var pin = Convert.ToHexString(OrbitRelayChannelBinding.ForCertificate(certificate));
Console.WriteLine($"Relay certificate pin (SHA-256): {pin}");
if (builder.Configuration["PinFile"] is { Length: > 0 } pinFile) File.WriteAllText(pinFile, pin);
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = certificate));

// The hub's own key is not known here: the relay speaks for the hub's side with a key of its own.
using (var hubSide = ECDsa.Create(ECCurve.NamedCurves.nistP256))
    builder.Services.AddSingleton(new RelaySettings(target, OrbitRelayAuthProtocol.KeyId(hubSide.ExportSubjectPublicKeyInfo())));

var app = builder.Build();
app.UseWebSockets();
app.Run(async context =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        return;
    }
    // Over TLS the handshake is bound to this certificate (the agent's pin); without TLS, to the host name reached.
    var binding = context.Request.IsHttps
        ? OrbitRelayChannelBinding.ForCertificate(certificate)
        : OrbitRelayChannelBinding.ForHostName(context.Request.Host.Host);
    await using var channel = new WebSocketRelayChannel(await context.WebSockets.AcceptWebSocketAsync(),
        $"{context.Connection.RemoteIpAddress}:{context.Connection.RemotePort}");
    await new RelayConnection(channel, binding, context.RequestServices.GetRequiredService<RelaySettings>(),
        app.Logger).RunAsync(context.RequestAborted);
});
app.Run();
return 0;

static X509Certificate2 CreateServerCertificate()
{
    using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    var now = DateTimeOffset.UtcNow;
    using var created = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(30));
    // Reloaded from PKCS#12 so the key is usable by TLS on every platform.
    return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
}
