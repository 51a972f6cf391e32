using Agent.Installers.FileReload;

namespace Agent.Installers.FileReload.Tests;

public class NginxConfigDumpTests
{
    /// <summary>The shape `nginx -T` prints: a header per file, each file's text as written.</summary>
    private const string Dump = """
        # configuration file /etc/nginx/nginx.conf:
        # main config
        events { worker_connections 64; }
        http {
            map $http_upgrade $conn { default upgrade; '' close; }
            server {
                listen 127.0.0.1:9443 ssl;
                listen [::]:9443 ssl http2;
                server_name www.example.test example.test;  # primary first
                location / { if ($host = "x{y}") { return 404; } }
            }
            include /etc/nginx/sites-enabled/*;
        }

        # configuration file /etc/nginx/sites-enabled/api:
        # server { listen 1; }
        upstream back { server 127.0.0.1:8080; }
        server {
            listen *:8443;
            listen 8080 default_server;
            server_name "api.example.test";
        }
        server { listen 127.0.0.1; listen unix:/run/nginx.sock; }

        """;

    [Fact]
    public void ReadsFilesAndServerBlocks()
    {
        var dump = NginxConfigDump.Parse(Dump);

        // Files are listed in the order of their header lines.
        Assert.Equal(["/etc/nginx/nginx.conf", "/etc/nginx/sites-enabled/api"], dump.ConfigFiles);
        // The first server_name is ServerName and the rest are aliases, with quotes removed. Ports
        // are kept once each and in order. A listen without a port counts as 80, and a unix socket
        // adds no port.
        Assert.Collection(dump.ServerBlocks,
            b => Assert.Equal(("www.example.test", "example.test", "9443", "/etc/nginx/nginx.conf"),
                (b.ServerName, string.Join(",", b.Aliases), string.Join(",", b.Ports), b.ConfigFile)),
            b => Assert.Equal(("api.example.test", "", "8443,8080", "/etc/nginx/sites-enabled/api"),
                (b.ServerName, string.Join(",", b.Aliases), string.Join(",", b.Ports), b.ConfigFile)),
            b => Assert.Equal((null, "80"), (b.ServerName, string.Join(",", b.Ports))));
    }

    /// <summary>A failed or missing `nginx -T` reaches the parser as null.</summary>
    [Fact]
    public void NoDumpGivesNothing()
    {
        var dump = NginxConfigDump.Parse(null);

        Assert.Empty(dump.ConfigFiles);
        Assert.Empty(dump.ServerBlocks);
    }
}
