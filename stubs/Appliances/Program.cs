// Stands in for the management endpoints of the appliances, clusters, cloud API and hypervisors that the
// installers (F5, NetScaler, PaloAlto, Kubernetes, DigitalOcean) and the vSphere and XenServer clients talk
// to, none of which can be had here: one HTTPS app on loopback with a self-signed certificate made at start
// (its SHA-256 is printed, for the connections' ManagementCertThumbprint), answering only the calls those
// clients make, keeping what is uploaded, and serving each configured site's active certificate on its own
// loopback TLS port so that Verify can probe it.
//
// Settings (command line --Name value, or environment CLM_APPLIANCES_Name):
//   Username, Password   the administrator the F5, NetScaler, vSphere and XenServer logins must give
//   Token                the bearer token of DigitalOcean and Kubernetes, and the PAN-OS API key
//   F5:PROFILE PORT             client-ssl profile /Common/PROFILE, its certificate served on 127.0.0.1:PORT
//   NetScaler:CERTKEY PORT      sslcertkey CERTKEY, served on PORT
//   PaloAlto:PROFILE PORT       ssl-tls-service-profile PROFILE of vsys1 (running configuration), served on PORT
//   DigitalOcean:NAME PORT      serves the newest uploaded certificate whose name begins with NAME
//   Kubernetes:NS/SECRET STATE  namespace NS with Secret SECRET: absent, present, or owned (another controller
//                               writes its own certificate back after every change)
//   Vms:NAME:On, :Ip, :Os       a VM listed by both /api/vcenter/vm and XenAPI VM.get_all_records
// Every configured site starts with a self-signed certificate of its own, made at start.
// Address: --urls "https://127.0.0.1:PORT;http://127.0.0.1:PORT2" (default https://127.0.0.1:8443); the
// DigitalOcean client validates TLS against the system's roots, so its ApiBaseUrl takes the plain-HTTP one.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Appliances.StandIn;

/// <summary>The credentials the stand-in was started with; every family checks its own against them.</summary>
public sealed record StandInCredentials(string Username, string Password, string Token);

public static class ApplianceStandIn
{
    public static int Main(string[] args)
    {
        if (Create(args) is not { } app) return 2;
        app.Run();
        return 0;
    }

    /// <summary>Builds the app and opens the site ports; null (with the reason on stderr) without credentials.</summary>
    public static WebApplication? Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Configuration.AddEnvironmentVariables("CLM_APPLIANCES_").AddCommandLine(args);
        var config = builder.Configuration;
        if (new[] { "Username", "Password", "Token" }.FirstOrDefault(n => string.IsNullOrWhiteSpace(config[n])) is { } missing)
        {
            Console.Error.WriteLine($"--{missing} is required (the credential the clients must present).");
            return null;
        }
        var credentials = new StandInCredentials(config["Username"]!, config["Password"]!, config["Token"]!);
        if (string.IsNullOrEmpty(config["urls"])) builder.WebHost.UseUrls("https://127.0.0.1:8443");
        var (certPem, keyPem) = Pem.SelfSigned("localhost");
        var management = Pem.Load(certPem, keyPem)!;
        builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = management));
        Console.WriteLine("Management certificate SHA-256: " + Pem.Sha256(certPem));

        var app = builder.Build();
        var stopping = app.Lifetime.ApplicationStopping;
        F5Api.Map(app, credentials, config.GetSection("F5"), stopping);
        NetScalerApi.Map(app, credentials, config.GetSection("NetScaler"), stopping);
        PanOsApi.Map(app, credentials, config.GetSection("PaloAlto"), stopping);
        DigitalOceanApi.Map(app, credentials, config.GetSection("DigitalOcean"), stopping);
        KubernetesApi.Map(app, credentials, config.GetSection("Kubernetes"));
        var vms = config.GetSection("Vms").GetChildren().Select(v => new StandInVm(v.Key,
            v.GetValue<bool>("On"), v["Ip"], v["Os"])).ToArray();
        VsphereApi.Map(app, credentials, vms);
        XenServerApi.Map(app, credentials, vms);
        return app;
    }
}

/// <summary>One configured VM, as both hypervisor APIs list it.</summary>
public sealed record StandInVm(string Name, bool On, string? Ip, string? Os);

/// <summary>Certificate helpers shared by the families.</summary>
public static class Pem
{
    /// <summary>A self-signed ECDSA P-256 certificate for <paramref name="cn"/> and its PKCS#8 key, as PEM.</summary>
    public static (string Cert, string Key) SelfSigned(string cn)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=" + cn, key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(cn);
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        var now = DateTimeOffset.UtcNow;
        using var cert = request.CreateSelfSigned(now.AddMinutes(-5), now.AddDays(365));
        return (cert.ExportCertificatePem(), key.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>The first certificate of the PEM with the key, usable by TLS; null when they do not pair.</summary>
    public static X509Certificate2? Load(string? certPem, string? keyPem)
    {
        if (string.IsNullOrEmpty(certPem) || string.IsNullOrEmpty(keyPem)) return null;
        try
        {
            using var paired = X509Certificate2.CreateFromPem(certPem, keyPem);
            return X509CertificateLoader.LoadPkcs12(paired.Export(X509ContentType.Pkcs12), null);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>Whether the key belongs to the first certificate of the PEM.</summary>
    public static bool Pairs(string? certPem, string? keyPem)
    {
        using var paired = Load(certPem, keyPem);
        return paired is not null;
    }

    /// <summary>SHA-256 of the first certificate's DER as uppercase hex; null when the PEM holds none.</summary>
    public static string? Sha256(string? certPem)
    {
        try
        {
            using var cert = X509Certificate2.CreateFromPem(certPem);
            return Convert.ToHexString(SHA256.HashData(cert.RawData));
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Serves, on 127.0.0.1:<paramref name="port"/>, the certificate <paramref name="active"/> gives at each
    /// handshake, then closes; with none, the handshake fails as a site without a certificate would.
    /// </summary>
    public static void Serve(int port, Func<X509Certificate2?> active, CancellationToken stopping)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        stopping.Register(listener.Stop);
        _ = Task.Run(async () =>
        {
            while (!stopping.IsCancellationRequested)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(stopping); }
                catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException) { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    await using (var tls = new SslStream(client.GetStream()))
                    {
                        try { await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = active() }, stopping); }
                        catch (Exception ex) when (ex is IOException or AuthenticationException or NotSupportedException
                                                       or ArgumentException or OperationCanceledException) { }
                    }
                });
            }
        });
    }
}
