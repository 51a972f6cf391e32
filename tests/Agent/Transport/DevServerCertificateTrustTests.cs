using Agent.Transport;
using Microsoft.AspNetCore.Http.Connections.Client;

namespace Agent.Tests;

public sealed class DevServerCertificateTrustTests
{
    [Fact]
    public void TrustIsAppliedOnlyToALoopbackServer()
    {
        var local = new HttpConnectionOptions();
        DevServerCertificateTrust.ApplyTo(local, new Uri("https://localhost:5099/agents"), true);
        Assert.NotNull(local.HttpMessageHandlerFactory);

        var remote = new HttpConnectionOptions();
        Assert.Throws<InvalidOperationException>(() =>
            DevServerCertificateTrust.ApplyTo(remote, new Uri("https://hub.example.com/agents"), true));
        Assert.Null(remote.HttpMessageHandlerFactory);
    }
}
