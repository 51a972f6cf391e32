using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Contracts;
using Microsoft.Extensions.Configuration;

namespace Agent.Crypto;

/// <summary>
/// Almacén local del agente: cada secreto se guarda en un fichero sellado con AES-GCM.
/// </summary>
public sealed class AesGcmFileSecretStore : ISecretStore
{
    private readonly string vaultDirectory;
    /// <summary>
    /// Serialises master key creation only among calls on this instance; other instances or
    /// processes depend on CreateNew failing instead.
    /// </summary>
    private readonly object keyLock = new();
    private const string RefPrefix = "agent-vault://";
    private const string MasterKeyName = ".master-key";
    private const byte FormatVersion = 1;
    /// <summary>
    /// 32 bytes gives AES-256. With the 12-byte nonce and 16-byte tag, a sealed file holds 29
    /// header bytes plus one byte per UTF-8 byte of the secret, so 'abc' gives 32 bytes.
    /// </summary>
    private const int KeySize = 32;
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public AesGcmFileSecretStore(string vaultDirectory)
    {
        this.vaultDirectory = vaultDirectory;
    }

    public Task<string> StoreAsync(string logicalName, string secretValue, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var fileId = Guid.NewGuid().ToString("N");
        Protect(fileId, secretValue);

        return Task.FromResult(RefPrefix + fileId);
    }

    public Task<string> ResolveAsync(string secretRef, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        // A reference without the prefix is taken as a name given to PutNamedAsync and hashed the
        // same way. The untouched reference is used only in the not-found message.
        var fileName = secretRef.StartsWith(RefPrefix, StringComparison.Ordinal)
            ? secretRef[RefPrefix.Length..]
            : NamedFile(secretRef);
        return Task.FromResult(Unprotect(fileName, secretRef));
    }

    /// <summary>
    /// Guarda un secreto bajo un nombre ESTABLE, no uno al azar: el fichero se deriva del nombre,
    /// así que quien conozca el nombre lo vuelve a encontrar.
    /// </summary>
    public Task PutNamedAsync(string name, string value, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        Protect(NamedFile(name), value);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any name, even one holding path characters, becomes 'named-' plus 64 uppercase hex digits,
    /// so it always lands as a flat file in the vault.
    /// </summary>
    private static string NamedFile(string name) =>
        "named-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));

    private void Protect(string fileName, string value)
    {
        EnsureVaultDirectory();
        var key = LoadOrCreateMasterKey();
        // Each write draws a fresh random nonce, because GCM must not reuse a nonce with the same
        // key.
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(value);
        var encrypted = new byte[plain.Length];
        var tag = new byte[TagSize];

        using (var aes = new AesGcm(key, TagSize))
        {
            // Se autentica también el nombre del fichero: no podrán intercambiarse dos
            // secretos cifrados dentro de la misma carpeta.
            aes.Encrypt(nonce, plain, encrypted, tag, Encoding.UTF8.GetBytes(fileName));
        }

        // Layout is version, nonce, tag, then ciphertext; Unprotect reads the same offsets 1, 13
        // and 29.
        var payload = new byte[1 + nonce.Length + tag.Length + encrypted.Length];
        payload[0] = FormatVersion;
        nonce.CopyTo(payload.AsSpan(1, NonceSize));
        tag.CopyTo(payload.AsSpan(1 + NonceSize, TagSize));
        encrypted.CopyTo(payload.AsSpan(1 + NonceSize + TagSize));

        var final = SafePath(fileName);
        // Each temp file carries its own GUID, so concurrent writes of one entry never collide.
        // Readers only see the final name once the move has put a complete file there.
        var temp = SafePath("." + fileName + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            WriteNewRestrictedFile(temp, payload);
            File.Move(temp, final, overwrite: true);
            RestrictFile(final);
        }
        finally
        {
            // The temp file only remains here if the write or the move failed; after a successful
            // move it no longer exists.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private string Unprotect(string fileName, string label)
    {
        var path = SafePath(fileName);
        if (!File.Exists(path))
        {
            throw new KeyNotFoundException($"Secret '{label}' was not found in the local vault.");
        }

        var payload = File.ReadAllBytes(path);
        // Anything under 29 bytes cannot hold version, nonce and tag. An empty secret is exactly
        // 29 bytes and decrypts to an empty string.
        if (payload.Length < 1 + NonceSize + TagSize || payload[0] != FormatVersion)
        {
            throw new CryptographicException("The local vault entry has an unsupported or corrupt format.");
        }

        var key = LoadOrCreateMasterKey();
        var encrypted = new byte[payload.Length - 1 - NonceSize - TagSize];
        try
        {
            using var aes = new AesGcm(key, TagSize);
            // Decrypt throws when the tag does not match. That happens if the key, the bytes or
            // the file name used as associated data differ from write time, for example a file
            // copied over another entry's name.
            aes.Decrypt(
                payload.AsSpan(1, NonceSize),
                payload.AsSpan(1 + NonceSize + TagSize),
                payload.AsSpan(1 + NonceSize, TagSize),
                encrypted,
                Encoding.UTF8.GetBytes(fileName));
            return Encoding.UTF8.GetString(encrypted);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(encrypted);
            CryptographicOperations.ZeroMemory(key);
        }
    }

    private byte[] LoadOrCreateMasterKey()
    {
        lock (keyLock)
        {
            EnsureVaultDirectory();
            var keyPath = SafePath(MasterKeyName);
            // If another instance or process creates the key between this check and CreateNew, its
            // IOException is swallowed and the winner's key is read below.
            if (!File.Exists(keyPath))
            {
                var key = RandomNumberGenerator.GetBytes(KeySize);
                try
                {
                    using (var stream = OpenNewRestrictedFile(keyPath))
                    {
                        stream.Write(key);
                        stream.Flush(flushToDisk: true);
                        RestrictFile(keyPath);
                    }
                }
                catch (IOException) when (File.Exists(keyPath))
                {
                    // Otra llamada concurrente se adelantó ganando la apertura con CreateNew.
                }
                finally
                {
                    CryptographicOperations.ZeroMemory(key);
                }
            }

            var existing = File.ReadAllBytes(keyPath);
            if (existing.Length != KeySize)
            {
                throw new CryptographicException("The local vault master key has an invalid length.");
            }
            // Restringir de nuevo es idempotente y protege el existente si nació antes de este hardening.
            RestrictFile(keyPath);
            return existing;
        }
    }

    private void EnsureVaultDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(vaultDirectory);
            return;
        }

        // SetUnixFileMode also forces owner-only access when the directory already existed.
        Directory.CreateDirectory(
            vaultDirectory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.SetUnixFileMode(
            vaultDirectory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    internal static void WriteNewRestrictedFile(string path, byte[] contents)
    {
        using var stream = OpenNewRestrictedFile(path);
        stream.Write(contents);
        stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Both branches open with CreateNew, so they throw IOException if the path exists; master key
    /// creation relies on this. On Unix the file starts as owner read/write.
    /// </summary>
    private static FileStream OpenNewRestrictedFile(string path)
    {
        // En Windows se hereda el ACL de la carpeta.
        if (OperatingSystem.IsWindows())
        {
            return new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        }

        return new FileStream(
            path,
            new FileStreamOptions
            {
                Mode = FileMode.CreateNew,
                Access = FileAccess.Write,
                Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            });
    }

    private static void RestrictFile(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }

    private string SafePath(string fileName)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(vaultDirectory));
        var path = Path.GetFullPath(Path.Combine(root, fileName));
        // Requiring root plus a separator stops a sibling such as 'vault-old' from counting as
        // inside 'vault'. A name like '../x' resolves outside and is refused.
        if (path != root && !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new UnauthorizedAccessException("Secret reference escapes the vault directory.");
        }
        return path;
    }
}
