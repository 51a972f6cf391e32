/*
 * Tests SqlServerTargetInstaller over an in-memory FakeSql that holds a registry thumbprint for
 * MSSQL16.MSSQLSERVER and a store from thumbprint to SHA-256. The served certificate changes only
 * in RestartServiceAsync, which reads it through the registry value, so the tests can tell what
 * Install writes apart from what a reload makes live. The vault connection names the registry key
 * and the service the installer uses.
 */
using Agent.Installers.SqlServer;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Installers.Tests;

public sealed class SqlServerInstallerTests
{
    /// <summary>
    /// Fake SQL Server: registry thumbprint per instance and a store (thumbprint → SHA-256). Like
    /// the engine, it serves the registry's certificate only from the last restart on.
    /// </summary>
    private sealed class FakeSql : ISqlServerCertOps
    {
        /// <summary>
        /// Store keys are lowercase to match the lowercase hex written to the registry; ab12 maps
        /// to OLDSHA.
        /// </summary>
        public Dictionary<string, string> Store { get; } = new() { ["ab12"] = "OLDSHA" };
        public Dictionary<string, string> Registry { get; } = new() { ["MSSQL16.MSSQLSERVER"] = "ab12" };
        public string? Served { get; private set; } = "OLDSHA";

        public string ImportPfx(byte[] pfxBytes, string password)
        {
            var (sha1, sha256) = TestCertificate.Load(pfxBytes, password);
            // Stored lowercased but returned as X509 reports it, so the restart lookup finds it
            // only if the installer lowercases the thumbprint before writing it.
            Store[sha1.ToLowerInvariant()] = sha256;
            return sha1;
        }

        public string? ReadCertificateThumbprint(string instanceRegistryKey) => Registry.GetValueOrDefault(instanceRegistryKey);
        public void WriteCertificateThumbprint(string instanceRegistryKey, string thumbprintLowerHex) => Registry[instanceRegistryKey] = thumbprintLowerHex;
        /// <summary>
        /// Granting key access always reports false here.
        /// </summary>
        public bool TryGrantPrivateKeyRead(string storeThumbprint, string serviceName) => false;

        public Task RestartServiceAsync(string serviceName, CancellationToken ct)
        {
            // A registry value missing from Store, such as "" after a clear, makes Served null.
            Served = Store.GetValueOrDefault(Registry["MSSQL16.MSSQLSERVER"]);
            return Task.CompletedTask;
        }

        public Task<string?> GetServedThumbprintAsync(string host, int port, CancellationToken ct) => Task.FromResult(Served);
    }

    private static readonly TargetBinding Target = new("agent", "SqlServer", "db", "db.example.com", 1433);
    private readonly FakeSql sql = new();
    private readonly FakeVault vault = new FakeVault().With("sqlserver-conn:db",
        """{"instanceRegistryKey":"MSSQL16.MSSQLSERVER","serviceName":"MSSQLSERVER"}""");
    private SqlServerTargetInstaller Sut => new(sql, vault);

    [Fact]
    public async Task BackupRecordsTheRegistryThumbprintAndTheServedOne()
    {
        var backup = await Sut.BackupAsync(Target, default);
        // The backup id carries the registry thumbprint ab12, and OLDSHA is what was being served.
        Assert.Equal(new InstallBackup("sqlserver-cert-v1:ab12", "OLDSHA"), backup);
    }

    [Fact]
    public async Task InstallWritesTheLowercaseThumbprintAndOnlyTheReloadMakesItServed()
    {
        var cert = TestCertificate.Create(vault);
        var expected = new ExpectedCertificate("", cert.Sha256);
        await Sut.InstallAsync(Target, cert.Material, default);
        Assert.Equal(cert.Sha1.ToLowerInvariant(), sql.Registry["MSSQL16.MSSQLSERVER"]);
        // Before the reload the engine still serves OLDSHA, so Verify fails.
        Assert.False((await Sut.VerifyAsync(Target, expected, default)).Success);
        await Sut.ReloadAsync(Target, default);
        Assert.True((await Sut.VerifyAsync(Target, expected, default)).Success);
    }

    [Fact]
    public async Task RollbackRestoresThePreviousThumbprintAndRestarts()
    {
        var cert = TestCertificate.Create(vault);
        var backup = await Sut.BackupAsync(Target, default);
        await Sut.InstallAsync(Target, cert.Material, default);
        await Sut.ReloadAsync(Target, default);
        await Sut.RollbackAsync(Target, backup, default);
        // Rollback writes ab12 back and restarts the service, so the old certificate is served
        // again.
        Assert.Equal(("ab12", "OLDSHA"), (sql.Registry["MSSQL16.MSSQLSERVER"], sql.Served));
    }

    [Fact]
    public async Task RollbackOfACheckpointWithoutCertificateClearsTheRegistryValue()
    {
        // A "none" checkpoint with no served thumbprint stands for an instance with no certificate
        // configured, and rollback writes an empty registry value.
        await Sut.RollbackAsync(Target, new InstallBackup("sqlserver-cert-v1:none", null), default);
        Assert.Equal("", sql.Registry["MSSQL16.MSSQLSERVER"]);
    }
}
