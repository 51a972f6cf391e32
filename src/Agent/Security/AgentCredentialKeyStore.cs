/*
 * Keeps a single RSA-3072 key pair for unwrapping credential content keys, stored as JSON in the
 * secret store under SecretName and created on first use. GetDescriptorAsync rotates the pair when
 * one day or less remains and returns the public part. UnwrapKeyAsync never rotates, checks the
 * validity window and key id, and then decrypts with OAEP-SHA256. PurgeAsync overwrites the pair
 * unconditionally. KeyLock serializes loading, creation and purging, so concurrent callers cannot
 * each generate and save a different pair. Because a rotation or purge replaces the stored pair,
 * envelopes wrapped to the previous key then fail with ENVELOPE_KEY_MISMATCH.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

public sealed class AgentCredentialKeyStore
{
    public const string SecretName = "agent.credential-encryption.v1";
    private static readonly SemaphoreSlim KeyLock = new(1, 1);
    private sealed record StoredKey(string KeyId, DateTimeOffset NotBeforeUtc, DateTimeOffset ExpiresAtUtc, string PrivateKeyPkcs8Base64, string PublicKeySpkiBase64);
    private readonly ISecretStore _secrets;

    public AgentCredentialKeyStore(ISecretStore secrets) => _secrets = secrets;

    public async Task<AgentCredentialKeyDescriptor> GetDescriptorAsync(CancellationToken ct)
        => Describe(await LoadOrCreateAsync(rotateNearExpiry: true, ct));

    public async Task<byte[]> UnwrapKeyAsync(string keyId, byte[] wrappedKey, CancellationToken ct)
    {
        var stored = await LoadOrCreateAsync(rotateNearExpiry: false, ct);
        var now = DateTimeOffset.UtcNow;
        // NotBefore is stored 5 minutes before creation; this check tolerates a NotBefore up to 5
        // minutes in the future.
        if (stored.NotBeforeUtc > now.AddMinutes(5) || stored.ExpiresAtUtc <= now)
            throw new CredentialEnvelopeException("ENVELOPE_KEY_EXPIRED");
        if (!string.Equals(stored.KeyId, keyId, StringComparison.Ordinal)) throw new CredentialEnvelopeException("ENVELOPE_KEY_MISMATCH");
        byte[] privateKey;
        // Bad Base64 in storage is reported as a corrupt key, not as an envelope error.
        try { privateKey = Convert.FromBase64String(stored.PrivateKeyPkcs8Base64); }
        catch (FormatException) { throw new CryptographicException("The local credential key is corrupt."); }
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(privateKey, out _);
            // Returns the unwrapped content key to the caller, who owns it; the processor zeroes
            // it after use.
            return rsa.Decrypt(wrappedKey, RSAEncryptionPadding.OaepSHA256);
        }
        finally { CryptographicOperations.ZeroMemory(privateKey); }
    }

    /// <summary>
    /// Discards the current pair with no check of what is stored, so earlier envelopes can no
    /// longer be unwrapped.
    /// </summary>
    public async Task PurgeAsync(CancellationToken ct)
    {
        await KeyLock.WaitAsync(ct);
        try
        {
            using var rsa = RSA.Create(3072);
            var privateKey = rsa.ExportPkcs8PrivateKey(); var spki = rsa.ExportSubjectPublicKeyInfo();
            try
            {
                var now = DateTimeOffset.UtcNow;
                var key = new StoredKey(Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant(), now.AddMinutes(-5), now.AddDays(90), Convert.ToBase64String(privateKey), Convert.ToBase64String(spki));
                await _secrets.PutNamedAsync(SecretName, JsonSerializer.Serialize(key), ct);
            }
            finally { CryptographicOperations.ZeroMemory(privateKey); CryptographicOperations.ZeroMemory(spki); }
        }
        finally { KeyLock.Release(); }
    }

    private async Task<StoredKey> LoadOrCreateAsync(bool rotateNearExpiry, CancellationToken ct)
    {
        await KeyLock.WaitAsync(ct);
        try
        {
            StoredKey? stored = null;
            try
            {
                var raw = await _secrets.ResolveAsync(SecretName, ct);
                stored = JsonSerializer.Deserialize<StoredKey>(raw);
            }
            catch (KeyNotFoundException) { }
            catch (JsonException ex) { throw new CryptographicException("The local credential key is corrupt.", ex); }
            var createdAt = DateTimeOffset.UtcNow;
            // With a 90-day lifetime, rotation triggers once expiry is one day or less away.
            // Without rotateNearExpiry, even an expired key is returned, and the unwrap window
            // check then rejects it.
            if (stored is not null && (!rotateNearExpiry || stored.ExpiresAtUtc > createdAt.AddDays(1))) return stored;
            using var rsa = RSA.Create(3072);
            var privateKey = rsa.ExportPkcs8PrivateKey(); var spki = rsa.ExportSubjectPublicKeyInfo();
            try
            {
                // Lowercase hex SHA-256 of the SubjectPublicKeyInfo gives the 64-character id that
                // ValidateMetadata requires.
                var keyId = Convert.ToHexString(SHA256.HashData(spki)).ToLowerInvariant();
                stored = new StoredKey(keyId, createdAt.AddMinutes(-5), createdAt.AddDays(90), Convert.ToBase64String(privateKey), Convert.ToBase64String(spki));
                await _secrets.PutNamedAsync(SecretName, JsonSerializer.Serialize(stored), ct);
                return stored;
            }
            finally { CryptographicOperations.ZeroMemory(privateKey); CryptographicOperations.ZeroMemory(spki); }
        }
        finally { KeyLock.Release(); }
    }

    /// <summary>
    /// The version and algorithm strings equal those ValidateMetadata accepts.
    /// </summary>
    private static AgentCredentialKeyDescriptor Describe(StoredKey key) => new(
        "1",
        key.KeyId,
        "RSA-OAEP-256+A256GCM",
        key.PublicKeySpkiBase64,
        key.NotBeforeUtc,
        key.ExpiresAtUtc);
}
