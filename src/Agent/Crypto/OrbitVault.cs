using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Crypto;

/// <summary>
/// The agent's vault. Each secret is an AES-256-GCM entry in the format of
/// <see cref="AesGcmFileSecretStore"/>, sealed under one master key that an
/// <see cref="IMasterKeyProtector"/> wraps on disk. Beside the entries the vault keeps the level it
/// is sealed with, the key generation and a hash-chained audit of every write, every read made
/// under a lease scope and every change of key or custodian.
/// </summary>
public sealed class OrbitVault : IAttributedSecretStore
{
    private const string RefPrefix = "agent-vault://";
    private const string MasterKeyName = ".master-key";
    private const string ResealedKeyName = ".master-key.resealed";
    private const string ProtectionName = ".protection";
    private const string ResealTargetName = ".reseal-target";
    private const string GenerationName = ".generation";
    private const byte FormatVersion = 1;
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly string directory;
    private readonly Func<DateTimeOffset> clock;
    private readonly object gate = new();
    private IMasterKeyProtector protector;

    public OrbitVault(string directory, IMasterKeyProtector protector, Func<DateTimeOffset>? clock)
    {
        this.directory = directory;
        this.protector = protector;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>The level the vault is sealed with; before its first key, the protector's.</summary>
    public string ProtectionLevel => ReadSealedProtectionLevel(directory) ?? protector.ProtectionLevel;

    /// <summary>The custodian of a reseal that has not finished yet, or null.</summary>
    public static string? ReadResealTarget(string directory) => ReadText(directory, ResealTargetName);

    /// <summary>The level recorded when the key was created or last resealed, or null.</summary>
    public static string? ReadSealedProtectionLevel(string directory) => ReadText(directory, ProtectionName);

    public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fileId = Guid.NewGuid().ToString("N");
        Put(fileId, secretValue, "store", null);
        return Task.FromResult(RefPrefix + fileId);
    }

    public Task PutNamedAsync(string name, string value, CancellationToken ct) => PutNamed(name, value, null, ct);

    public Task PutNamedAsync(string name, string value, SecretLeaseScope scope, CancellationToken ct) =>
        PutNamed(name, value, scope, ct);

    public Task<string> ResolveAsync(string secretRef, CancellationToken ct) => Resolve(secretRef, null, ct);

    public Task<string> ResolveAsync(string secretRef, SecretLeaseScope scope, CancellationToken ct) =>
        Resolve(secretRef, scope, ct);

    public VaultAuditVerification VerifyAudit() => VaultAuditLog.Verify(directory);

    public VaultAuditHead ReadAuditHead() => VaultAuditLog.ReadHead(directory);

    /// <summary>The key generation and the audit head, or null while the vault has no key.</summary>
    public AgentVaultAnchorDescriptor? ReadAnchor()
    {
        if (!File.Exists(SafePath(MasterKeyName)))
        {
            return null;
        }
        var head = ReadAuditHead();
        return new AgentVaultAnchorDescriptor(ReadGeneration(), head.Sequence, head.Hash);
    }

    /// <summary>
    /// A new master key with every entry re-sealed under it. Each entry is re-sealed to a temporary
    /// file before the key changes; an entry the current key no longer opens (one left by an erase)
    /// stays as it is.
    /// </summary>
    public Task<long> RotateMasterKeyAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (gate)
        {
            var oldKey = LoadOrCreateKey();
            var newKey = RandomNumberGenerator.GetBytes(KeySize);
            var staged = new List<(string Temp, string Final)>();
            var skipped = 0;
            try
            {
                foreach (var entry in Entries())
                {
                    byte[] plain;
                    try
                    {
                        plain = Open(entry, oldKey);
                    }
                    catch (CryptographicException)
                    {
                        skipped++;
                        continue;
                    }
                    var temp = TempFor(entry);
                    staged.Add((temp, SafePath(entry)));
                    AesGcmFileSecretStore.WriteNewRestrictedFile(temp, Seal(entry, plain, newKey));
                    CryptographicOperations.ZeroMemory(plain);
                }
                WriteAtomic(SafePath(MasterKeyName), protector.Protect(newKey));
                foreach (var (temp, final) in staged)
                {
                    File.Move(temp, final, overwrite: true);
                }
                return Task.FromResult(Advance("rotate", staged.Count + " re-cifradas, " + skipped + " ilegibles sin tocar"));
            }
            finally
            {
                foreach (var (temp, _) in staged)
                {
                    File.Delete(temp);
                }
                CryptographicOperations.ZeroMemory(oldKey);
                CryptographicOperations.ZeroMemory(newKey);
            }
        }
    }

    /// <summary>
    /// A new master key and nothing re-sealed: every entry stays on disk and no key opens it any more.
    /// The old key is not needed, so this also works when it can no longer be unwrapped.
    /// </summary>
    public Task<long> CryptoEraseAsync(CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (gate)
        {
            EnsureVaultDirectory();
            FinishReseal();
            var newKey = RandomNumberGenerator.GetBytes(KeySize);
            try
            {
                WriteAtomic(SafePath(MasterKeyName), protector.Protect(newKey));
                WriteText(ProtectionName, protector.ProtectionLevel);
                return Task.FromResult(Advance("erase", Entries().Count() + " entradas ya ilegibles"));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(newKey);
            }
        }
    }

    /// <summary>
    /// The same master key wrapped by another custodian; returns the new level. The custodian must
    /// give the key back before anything changes. The new wrap is written beside the key and the
    /// target recorded before the swap, so <see cref="AgentSecretStoreFactory.ProtectorFor"/> picks
    /// the new custodian and the next open finishes a reseal that was cut short.
    /// </summary>
    public Task<string> ResealAsync(IMasterKeyProtector target, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        lock (gate)
        {
            var key = LoadOrCreateKey();
            var from = ProtectionLevel;
            try
            {
                byte[] wrapped;
                try
                {
                    wrapped = target.Protect(key);
                    var back = target.Unprotect(wrapped);
                    if (!CryptographicOperations.FixedTimeEquals(back, key))
                    {
                        throw new CryptographicException("el custodio no devolvió la misma llave.");
                    }
                    CryptographicOperations.ZeroMemory(back);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw new InvalidOperationException(
                        $"Este host no puede custodiar la llave maestra con '{target.ProtectionLevel}': {ex.Message.TrimEnd('.')}. " +
                        $"El vault sigue sellado con '{from}'.", ex);
                }
                WriteAtomic(SafePath(ResealedKeyName), wrapped);
                WriteText(ResealTargetName, target.ProtectionLevel);
                protector = target;
                FinishReseal();
                Audit("reseal", from + " -> " + target.ProtectionLevel);
                return Task.FromResult(target.ProtectionLevel);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    private Task PutNamed(string name, string value, SecretLeaseScope? scope, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Put(NamedFile(name), value, "put", scope);
        return Task.CompletedTask;
    }

    private Task<string> Resolve(string secretRef, SecretLeaseScope? scope, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // Sin el prefijo, la referencia es un nombre estable de PutNamedAsync.
        var fileName = secretRef.StartsWith(RefPrefix, StringComparison.Ordinal)
            ? secretRef[RefPrefix.Length..]
            : NamedFile(secretRef);
        lock (gate)
        {
            if (!File.Exists(SafePath(fileName)))
            {
                throw new KeyNotFoundException($"Secret '{secretRef}' was not found in the local vault.");
            }
            var key = LoadOrCreateKey();
            var plain = Array.Empty<byte>();
            try
            {
                plain = Open(fileName, key);
                // Sólo las lecturas con lease quedan en la auditoría: son las de los plugins.
                if (scope is not null)
                {
                    Audit("read", Describe(fileName, scope));
                }
                return Task.FromResult(Encoding.UTF8.GetString(plain));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    private void Put(string fileName, string value, string evt, SecretLeaseScope? scope)
    {
        lock (gate)
        {
            var key = LoadOrCreateKey();
            var plain = Encoding.UTF8.GetBytes(value);
            try
            {
                WriteAtomic(SafePath(fileName), Seal(fileName, plain, key));
                Audit(evt, Describe(fileName, scope));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(plain);
                CryptographicOperations.ZeroMemory(key);
            }
        }
    }

    private static string Describe(string fileName, SecretLeaseScope? scope) => scope is null
        ? fileName
        : $"{fileName} por {scope.PluginId} ({scope.Operation} {scope.TargetType}/{scope.TargetName})";

    private static string NamedFile(string name) =>
        "named-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));

    /// <summary>version (1) | nonce (12) | tag (16) | ciphertext, the file name as associated data.</summary>
    private static byte[] Seal(string fileName, byte[] plain, byte[] key)
    {
        var payload = new byte[1 + NonceSize + TagSize + plain.Length];
        payload[0] = FormatVersion;
        RandomNumberGenerator.Fill(payload.AsSpan(1, NonceSize));
        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(
            payload.AsSpan(1, NonceSize),
            plain,
            payload.AsSpan(1 + NonceSize + TagSize),
            payload.AsSpan(1 + NonceSize, TagSize),
            Encoding.UTF8.GetBytes(fileName));
        return payload;
    }

    private byte[] Open(string fileName, byte[] key)
    {
        var payload = File.ReadAllBytes(SafePath(fileName));
        if (payload.Length < 1 + NonceSize + TagSize || payload[0] != FormatVersion)
        {
            throw new CryptographicException("The local vault entry has an unsupported or corrupt format.");
        }
        var plain = new byte[payload.Length - 1 - NonceSize - TagSize];
        using var aes = new AesGcm(key, TagSize);
        aes.Decrypt(
            payload.AsSpan(1, NonceSize),
            payload.AsSpan(1 + NonceSize + TagSize),
            payload.AsSpan(1 + NonceSize, TagSize),
            plain,
            Encoding.UTF8.GetBytes(fileName));
        return plain;
    }

    /// <summary>
    /// Unwraps the master key; the first use creates it, records the level and starts generation 1.
    /// Between processes, the rename without overwrite decides whose key stays.
    /// </summary>
    private byte[] LoadOrCreateKey()
    {
        EnsureVaultDirectory();
        FinishReseal();
        var keyPath = SafePath(MasterKeyName);
        if (!File.Exists(keyPath))
        {
            var fresh = RandomNumberGenerator.GetBytes(KeySize);
            var temp = TempFor(MasterKeyName);
            try
            {
                AesGcmFileSecretStore.WriteNewRestrictedFile(temp, protector.Protect(fresh));
                File.Move(temp, keyPath, overwrite: false);
                WriteText(ProtectionName, protector.ProtectionLevel);
                WriteText(GenerationName, "1");
                Audit("create", "generación 1, custodio " + protector.ProtectionLevel);
            }
            catch (IOException) when (File.Exists(keyPath))
            {
                // Otro proceso creó la llave primero: vale la suya.
            }
            finally
            {
                File.Delete(temp);
                CryptographicOperations.ZeroMemory(fresh);
            }
        }

        var key = protector.Unprotect(File.ReadAllBytes(keyPath));
        if (key.Length != KeySize)
        {
            throw new CryptographicException("The local vault master key has an invalid length.");
        }
        return key;
    }

    /// <summary>
    /// Completes a reseal to this vault's custodian: the new wrap replaces the key, the level is
    /// recorded and the target cleared. Each step can be repeated, so a cut at any point is finished
    /// by the next open.
    /// </summary>
    private void FinishReseal()
    {
        var target = ReadResealTarget(directory);
        if (target is null || target != protector.ProtectionLevel)
        {
            return;
        }
        var resealed = SafePath(ResealedKeyName);
        if (File.Exists(resealed))
        {
            File.Move(resealed, SafePath(MasterKeyName), overwrite: true);
        }
        WriteText(ProtectionName, target);
        File.Delete(SafePath(ResealTargetName));
    }

    private long Advance(string evt, string detail)
    {
        var generation = ReadGeneration() + 1;
        WriteText(GenerationName, generation.ToString(CultureInfo.InvariantCulture));
        Audit(evt, "generación " + generation + ", " + detail);
        return generation;
    }

    // A vault written before the generation was kept is at its first.
    private long ReadGeneration() =>
        long.Parse(ReadText(directory, GenerationName) ?? "1", NumberStyles.None, CultureInfo.InvariantCulture);

    private void Audit(string evt, string detail) => VaultAuditLog.Append(directory, clock(), evt, detail);

    // Entries are every file whose name does not start with a dot; key, records and temporaries do.
    private IEnumerable<string> Entries() =>
        Directory.EnumerateFiles(directory).Select(Path.GetFileName).OfType<string>().Where(n => !n.StartsWith('.')).ToList();

    private static string? ReadText(string directory, string name)
    {
        var path = Path.Combine(directory, name);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
    }

    private void WriteText(string name, string text) => WriteAtomic(SafePath(name), Encoding.UTF8.GetBytes(text));

    private string TempFor(string fileName) => SafePath("." + fileName + "." + Guid.NewGuid().ToString("N") + ".tmp");

    /// <summary>Written to a temporary file and renamed over the target: a reader sees old or new, never half.</summary>
    private void WriteAtomic(string path, byte[] contents)
    {
        var temp = TempFor(Path.GetFileName(path));
        try
        {
            AesGcmFileSecretStore.WriteNewRestrictedFile(temp, contents);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            File.Delete(temp);
        }
    }

    private void EnsureVaultDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(directory);
            return;
        }
        var owner = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Directory.CreateDirectory(directory, owner);
        File.SetUnixFileMode(directory, owner);
    }

    private string SafePath(string fileName)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory));
        var path = Path.GetFullPath(Path.Combine(root, fileName));
        if (path != root && !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("Secret reference escapes the vault directory.");
        }
        return path;
    }
}
