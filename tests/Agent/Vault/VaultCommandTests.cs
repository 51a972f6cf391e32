/*
 * Drives the vault command-line verbs (rotate, erase, reseal and verify) and the matching
 * OrbitVault calls against a vault in a temporary folder. SeedAsync writes one named secret and
 * one stored secret and returns the stored secret's reference. RunAsync writes a runtime JSON file
 * that points at the vault folder and runs the command line with it. Reopen builds a fresh vault
 * with the protector that the factory picks from the folder itself, so each check reads what is on
 * disk. MaskProtector stands in for an "Os"-level custodian on hosts that have none.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Agent.Crypto;
using Agent.Enrollment;
using ControlPlane.Core.Security;

namespace Agent.Tests;

/// <summary>The <c>clm-agent vault</c> verbs on a vault that holds a stored and a named secret.</summary>
public sealed class VaultCommandTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("vault-tests-").FullName;

    private string VaultDir => Path.Combine(root, "vault");

    public void Dispose() => Directory.Delete(root, recursive: true);

    /// <summary>
    /// The named secret is later resolved by its name ("identity"), while the stored one is
    /// resolved only through the reference returned here. The file protector is used unless a test
    /// passes another one.
    /// </summary>
    private async Task<string> SeedAsync(IMasterKeyProtector? protector = null)
    {
        var vault = new OrbitVault(VaultDir, protector ?? new FileMasterKeyProtector(), null);
        await vault.PutNamedAsync("identity", "id-secret", default);
        return await vault.StoreAsync("conn", "conn-secret", default);
    }

    private Task<bool> RunAsync(params string[] args)
    {
        var config = Path.Combine(root, "runtime.json");
        // JsonSerializer.Serialize quotes and escapes the folder path, so backslashes in Windows
        // paths still give valid JSON.
        File.WriteAllText(config, "{\"Agent\":{\"VaultDirectory\":" + JsonSerializer.Serialize(VaultDir) + "}}");
        // The argument vector is "vault", then the verb and its options, then the configuration
        // path, which the command line needs to find the vault folder.
        return AgentCommandLine.TryRunAsync(["vault", .. args, "--runtime-config", config], default);
    }

    /// <summary>
    /// The protector comes from ProtectorFor(VaultDir) rather than from the one used when seeding,
    /// so the checks cover how the factory reads the folder's recorded sealing.
    /// </summary>
    private OrbitVault Reopen() => new(VaultDir, AgentSecretStoreFactory.ProtectorFor(VaultDir), null);

    [Fact]
    public async Task RotateKeepsTheSecretsUnderANewKeyAndBumpsTheGeneration()
    {
        var stored = await SeedAsync();
        var keyPath = Path.Combine(VaultDir, ".master-key");
        // The old key file is read before rotating so the test can show that its bytes change.
        var oldKey = File.ReadAllBytes(keyPath);

        Assert.True(await RunAsync("rotate"));

        var vault = Reopen();
        Assert.Equal("conn-secret", await vault.ResolveAsync(stored, default));
        Assert.Equal("id-secret", await vault.ResolveAsync("identity", default));
        Assert.NotEqual(oldKey, File.ReadAllBytes(keyPath));
        var anchor = vault.ReadAnchor()!;
        // Seeding leaves three audit records, as the verify test shows, and the rotation adds the
        // fourth. The generation moves from 1 to 2.
        Assert.Equal((2L, 4L), (anchor.Generation, anchor.AuditSequence));
        // Passing the new anchor through host-profile normalisation leaves it unchanged, so a
        // rotated anchor still passes that policy's checks.
        Assert.Equal(anchor, AgentHostProfilePolicy.Normalise(new("linux", "File", anchor)).VaultAnchor);
    }

    /// <summary>A vault folder configured with a trailing separator is the same folder.</summary>
    [Fact]
    public async Task AVaultFolderWithATrailingSeparatorOpensTheSameSecrets()
    {
        var stored = await SeedAsync();

        // The trailing separator is appended to the same folder that was seeded.
        var vault = AgentSecretStoreFactory.Create(VaultDir + Path.DirectorySeparatorChar);

        Assert.Equal("conn-secret", await vault.ResolveAsync(stored, default));
        Assert.Equal("id-secret", await vault.ResolveAsync("identity", default));
    }

    [Fact]
    public async Task EraseLeavesEntriesNoKeyOpensAndALaterRotateStillRuns()
    {
        var stored = await SeedAsync();

        // Erase runs only with the exact confirmation word given after --confirm.
        Assert.True(await RunAsync("erase", "--confirm", "BORRAR"));
        // After erasing, the entries still exist, but resolving one throws a
        // CryptographicException because no key opens them.
        await Assert.ThrowsAnyAsync<CryptographicException>(() => Reopen().ResolveAsync(stored, default));
        Assert.True(await RunAsync("rotate"));

        // Generation 3 is two steps past the seeded generation of 1, reached after the erase and
        // the rotate.
        Assert.Equal(3, Reopen().ReadAnchor()!.Generation);
    }

    [Fact]
    public void EraseWithoutTheExactConfirmationIsRefused() =>
        Assert.Throws<ArgumentException>(() => AgentVaultCommandOptions.Parse(["erase", "--runtime-config", "r.json", "--confirm", "borrar"]));

    [Fact]
    public async Task ResealToFileKeepsTheSecretsAndTheFactoryOpensWithTheNewCustodian()
    {
        // Seeding with MaskProtector leaves the vault sealed at the "Os" level.
        var stored = await SeedAsync(new MaskProtector());

        // ResealAsync moves the master key to the file custodian and returns that custodian's
        // level name.
        var custodian = await new OrbitVault(VaultDir, new MaskProtector(), null)
            .ResealAsync(AgentSecretStoreFactory.ProtectorForLevel("File"), default);

        Assert.Equal("File", custodian);
        Assert.IsType<FileMasterKeyProtector>(AgentSecretStoreFactory.ProtectorFor(VaultDir));
        Assert.Equal("conn-secret", await Reopen().ResolveAsync(stored, default));
        // The generation stays at 1, so resealing changes the custodian without rotating the key.
        Assert.Equal(1, Reopen().ReadAnchor()!.Generation);
    }

    [Fact]
    public async Task AResealCutShortIsFinishedWithTheRecordedTarget()
    {
        // This simulates an interrupted reseal. The unmasked key is written to
        // ".master-key.resealed" and "File" is recorded in ".reseal-target", while ".master-key"
        // still holds the masked blob.
        var stored = await SeedAsync(new MaskProtector());
        var key = new MaskProtector().Unprotect(File.ReadAllBytes(Path.Combine(VaultDir, ".master-key")));
        File.WriteAllBytes(Path.Combine(VaultDir, ".master-key.resealed"), key);
        File.WriteAllText(Path.Combine(VaultDir, ".reseal-target"), "File");

        // Opening through the factory completes the pending reseal. Afterwards the sealed level
        // reads "File", and the recorded target is cleared to null.
        Assert.IsType<FileMasterKeyProtector>(AgentSecretStoreFactory.ProtectorFor(VaultDir));
        Assert.Equal("conn-secret", await Reopen().ResolveAsync(stored, default));
        Assert.Equal(("File", (string?)null), (OrbitVault.ReadSealedProtectionLevel(VaultDir), OrbitVault.ReadResealTarget(VaultDir)));
    }

    [Fact]
    public async Task ResealToOsIsRefusedWhereThereIsNoDpapiAndTheVaultStaysAsItWas()
    {
        var stored = await SeedAsync();

        // Resealing to "os" on a host without DPAPI throws before anything changes, and the
        // message names the 'Os' level.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => RunAsync("reseal", "--to", "os"));

        Assert.Contains("'Os'", error.Message);
        Assert.Equal("File", OrbitVault.ReadSealedProtectionLevel(VaultDir));
        Assert.Equal("conn-secret", await Reopen().ResolveAsync(stored, default));
    }

    [Fact]
    public async Task VerifyWalksTheChainFromGenesisAndDetectsAChangedRecord()
    {
        await SeedAsync();
        Assert.True(await RunAsync("verify"));
        var vault = Reopen();
        var audit = vault.VerifyAudit();
        // Three records are read, three links are verified, the chain starts at sequence 1, and it
        // is anchored at the genesis record.
        Assert.Equal((3L, 3L, 1L, true), (audit.RecordsRead, audit.LinksVerified, audit.FirstSequence, audit.AnchoredAtGenesis));
        Assert.StartsWith("La auditoría del vault encadena bien desde el génesis",
            AgentCommandLine.DescribeAudit(audit, vault.ReadAuditHead()));

        var path = Path.Combine(VaultDir, ".audit");
        // The audit file is tab-delimited. Swapping the "put" operation word for "store" changes a
        // record's content without breaking its layout, so only the chain check can catch it.
        File.WriteAllText(path, File.ReadAllText(path).Replace("\tput\t", "\tstore\t"));

        var error = await Assert.ThrowsAsync<CryptographicException>(() => RunAsync("verify"));
        // The error names record nº 2, the record whose content no longer matches the chain.
        Assert.Contains("nº 2", error.Message);
    }

    /// <summary>Stands in for an OS custodian this host lacks: the key XOR a fixed byte.</summary>
    private sealed class MaskProtector : IMasterKeyProtector
    {
        /// <summary>
        /// This level name makes the vault record its sealing as "Os", the level that the reseal
        /// and refusal tests rely on.
        /// </summary>
        public string ProtectionLevel => "Os";

        public byte[] Protect(ReadOnlySpan<byte> masterKey) => masterKey.ToArray().Select(b => (byte)(b ^ 0x5A)).ToArray();

        /// <summary>
        /// XOR with a fixed byte is its own inverse, so unprotecting is the same operation as
        /// protecting.
        /// </summary>
        public byte[] Unprotect(ReadOnlySpan<byte> blob) => Protect(blob);
    }
}
