/*
 * Checks that the connection test reports success when the vault holds a serialized connection
 * under "aws-acm-conn:" plus the site name and the client call completes.
 */
using Agent.Installers.AwsAcm;
using ControlPlane.Core.Contracts;
using System.Text.Json;
using Xunit;

namespace Agent.Installers.AwsAcm.Tests;

public class ConnectionTestTests
{
    [Fact] public async Task PassesWhenClientReaches()
    {
        var vault = new FakeVault(); vault.Secrets["aws-acm-conn:s"] =
            System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new AwsAcmConnection("eu-west-1", "AKIA", "S")));
        var sut = new AwsAcmTargetInstaller(new FakeAcm(), vault) as IConnectionTester;
        // Only the site name "s" matters here; it selects the vault key.
        var r = await sut!.TestAsync(new ConnectionTestTarget("s", "", 443), default);
        Assert.True(r.Ok);
    }
}
