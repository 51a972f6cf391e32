/*
 * Accepts an encrypted credential envelope from a StoreTargetConnectionCommand, stores the
 * decrypted credential in the secret store, and records a replay marker. Metadata, identity,
 * lifetime and size checks run before any decoding or key use. A per-process lock then serializes
 * the replay lookup, content-key unwrap through AgentCredentialKeyStore, AES-GCM decryption, JSON
 * shape check and both vault writes. Every rejection surfaces as a CredentialEnvelopeException
 * carrying a short code, and decoded buffers, the content key and the plaintext are zeroed once
 * the locked section ends.
 */
using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace Agent.Security;

public sealed class AgentCredentialEnvelopeProcessor
{
    /// <summary>
    /// Static, so the serialization holds across every processor instance in the process, not just
    /// one object.
    /// </summary>
    private static readonly SemaphoreSlim StoreLock = new(1, 1);
    private const int GcmTagSize = 16;
    /// <summary>
    /// Upper bound on decoded ciphertext including its 16-byte tag.
    /// </summary>
    private const int MaximumCiphertextBytes = 64 * 1024;
    private readonly ISecretStore _vault;
    private readonly AgentCredentialKeyStore _keys;
    private readonly AgentRuntimeSecurityContext _runtime;

    public AgentCredentialEnvelopeProcessor(ISecretStore vault, AgentCredentialKeyStore keys, AgentRuntimeSecurityContext runtime)
    { _vault = vault; _keys = keys; _runtime = runtime; }

    public async Task StoreAsync(StoreTargetConnectionCommand command, CancellationToken ct)
    {
        // A null envelope is rejected before anything else is read.
        var envelope = command.Envelope ?? throw new CredentialEnvelopeException("ENVELOPE_REQUIRED");
        // Identity comes from the agent's registration receipt, and the clock is read once here
        // for the lifetime checks.
        ValidateMetadata(command.VaultKey, envelope, _runtime.GetRequired(), DateTimeOffset.UtcNow);
        // Caps the Base64 text before decoding to bound allocation: 48 characters decode to at
        // most 36 bytes, 24 to at most 18, and 700 to at most 525, each above the binary limits
        // checked below.
        if (envelope.NonceBase64.Length > 48 || envelope.IvBase64.Length > 24 ||
            envelope.WrappedKeyBase64.Length > 700 || envelope.CiphertextBase64.Length > 87400)
            throw new CredentialEnvelopeException("ENVELOPE_SIZE_INVALID");
        byte[] nonce, wrapped, iv, cipherWithTag;
        try
        {
            nonce = Convert.FromBase64String(envelope.NonceBase64);
            wrapped = Convert.FromBase64String(envelope.WrappedKeyBase64);
            iv = Convert.FromBase64String(envelope.IvBase64);
            cipherWithTag = Convert.FromBase64String(envelope.CiphertextBase64);
        }
        catch (FormatException)
        {
            throw new CredentialEnvelopeException("ENVELOPE_ENCODING_INVALID");
        }
        // Base64 bounds are checked once more after binary decoding so direct
        // callers of the minimal agent cannot bypass the public contract.
        if (nonce.Length is < GcmTagSize or > 32 ||
            iv.Length != 12 || wrapped.Length is < 256 or > 512 ||
            cipherWithTag.Length is <= GcmTagSize or > MaximumCiphertextBytes)
            throw new CredentialEnvelopeException("ENVELOPE_SIZE_INVALID");

        // Derived from the key id and the nonce's Base64 text, hashed to 64 lowercase hex
        // characters so the marker name has a fixed length whatever the input.
        var replayKey = "credential-envelope.replay.v1:" + Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(envelope.KeyId + ":" + envelope.NonceBase64))).ToLowerInvariant();
        // Serialize check/decrypt/store/replay-mark so two concurrent commands
        // cannot both observe the nonce as unseen before the record is saved.
        await StoreLock.WaitAsync(ct);
        try
        {
            try
            {
                // Only KeyNotFoundException counts as "unseen"; a successful resolve means the
                // marker exists, and any other lookup failure propagates.
                await _vault.ResolveAsync(replayKey, ct);
                throw new CredentialEnvelopeException("ENVELOPE_REPLAYED");
            }
            catch (KeyNotFoundException) { }

            // Rejects a key id different from the stored key or a key outside its validity window.
            var aesKey = await _keys.UnwrapKeyAsync(envelope.KeyId, wrapped, ct);
            // The binary check guarantees cipherWithTag exceeds 16 bytes, so the plaintext buffer
            // holds at least one byte.
            var clear = new byte[cipherWithTag.Length - GcmTagSize];
            try
            {
                // AES-256-GCM needs exactly 32 key bytes.
                if (aesKey.Length != 32) throw new CredentialEnvelopeException("ENVELOPE_CONTENT_KEY_INVALID");
                using var aes = new AesGcm(aesKey, GcmTagSize);
                // Ciphertext is everything but the last 16 bytes, which are the tag; the
                // additional data built from the envelope makes a change to any field it covers
                // fail the tag check.
                aes.Decrypt(iv, cipherWithTag.AsSpan(0, cipherWithTag.Length - GcmTagSize), cipherWithTag.AsSpan(cipherWithTag.Length - GcmTagSize), clear,
                    AgentCredentialEnvelopeProtocol.BuildAdditionalAuthenticatedData(envelope));
                // Runs before either vault write, so a wrongly shaped credential leaves nothing
                // stored and no replay marker.
                ValidateCredentialJson(envelope.CredentialType, clear);
                await _vault.PutNamedAsync(command.VaultKey, Encoding.UTF8.GetString(clear), ct);
                // The marker's value is the envelope's expiry in Unix seconds.
                await _vault.PutNamedAsync(replayKey, envelope.ExpiresAtUnixSeconds.ToString(), ct);
            }
            catch (AuthenticationTagMismatchException) { throw new CredentialEnvelopeException("ENVELOPE_AUTHENTICATION_FAILED"); }
            finally
            {
                // Runs on success and on every failure inside this block.
                CryptographicOperations.ZeroMemory(aesKey);
                CryptographicOperations.ZeroMemory(clear);
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(nonce);
            CryptographicOperations.ZeroMemory(wrapped);
            CryptographicOperations.ZeroMemory(iv);
            CryptographicOperations.ZeroMemory(cipherWithTag);
            // Released only after all buffers are zeroed.
            StoreLock.Release();
        }
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure decides the code: protocol, identity,
    /// binding, purpose, lifetime, then vault-key prefix.
    /// </summary>
    internal static void ValidateMetadata(string vaultKey, AgentCredentialEnvelope e, AgentRegistrationReceipt identity, DateTimeOffset now)
    {
        if (e.Version != "1" || e.Algorithm != "RSA-OAEP-256+A256GCM") throw new CredentialEnvelopeException("ENVELOPE_PROTOCOL_UNSUPPORTED");
        if (e.TenantPublicId != identity.TenantPublicId || e.AgentPublicId != identity.AgentPublicId) throw new CredentialEnvelopeException("ENVELOPE_IDENTITY_MISMATCH");
        // A 64-character key id matches the lowercase hex SHA-256 fingerprint the key store
        // produces.
        if (e.TargetPublicId == Guid.Empty || e.KeyId.Length != 64 || e.VaultKey != vaultKey || vaultKey.Length is < 3 or > 220) throw new CredentialEnvelopeException("ENVELOPE_BINDING_INVALID");
        if (e.Purpose is not ("target-connection:create" or "target-connection:update")) throw new CredentialEnvelopeException("ENVELOPE_PURPOSE_INVALID");
        var nowS = now.ToUnixTimeSeconds();
        // Three-minute lifetime plus bounded control-plane/agent clock skew.
        if (e.ExpiresAtUnixSeconds <= nowS || e.IssuedAtUnixSeconds > nowS + 30 || e.IssuedAtUnixSeconds < nowS - 180 || e.ExpiresAtUnixSeconds - e.IssuedAtUnixSeconds is <= 0 or > 180) throw new CredentialEnvelopeException("ENVELOPE_EXPIRED");
        if (!HasExpectedVaultPrefix(e.CredentialType, vaultKey)) throw new CredentialEnvelopeException("ENVELOPE_VAULT_KEY_INVALID");
    }
    /// <summary>
    /// Each credential type must use its own vault-key prefix; note that Cisco-ASA uses
    /// "cisco-conn:" while Cisco-IOS uses "cisco-ios-conn:". Any unlisted type returns false.
    /// </summary>
    private static bool HasExpectedVaultPrefix(string type, string key) => type switch
    {
        "Apache" => key.StartsWith("apache-conn:", StringComparison.Ordinal),
        "Nginx" => key.StartsWith("nginx-conn:", StringComparison.Ordinal),
        "HAProxy" => key.StartsWith("haproxy-conn:", StringComparison.Ordinal),
        "F5-BIGIP" => key.StartsWith("f5-conn:", StringComparison.Ordinal),
        "Generic" => key.StartsWith("generic-conn:", StringComparison.Ordinal),
        "NetScaler" => key.StartsWith("netscaler-conn:", StringComparison.Ordinal),
        "Cisco-ASA" => key.StartsWith("cisco-conn:", StringComparison.Ordinal),
        "Cisco-IOS" => key.StartsWith("cisco-ios-conn:", StringComparison.Ordinal),
        "Tomcat" => key.StartsWith("tomcat-conn:", StringComparison.Ordinal),
        "Hypervisor" => key.StartsWith("hypervisor-conn:", StringComparison.Ordinal),
        "SqlServer" => key.StartsWith("sqlserver-conn:", StringComparison.Ordinal),
        "Exchange" => key.StartsWith("exchange-conn:", StringComparison.Ordinal),
        "AWS-ACM" => key.StartsWith("aws-acm-conn:", StringComparison.Ordinal),
        "DigitalOcean" => key.StartsWith("digitalocean-conn:", StringComparison.Ordinal),
        "PaloAlto" => key.StartsWith("paloalto-conn:", StringComparison.Ordinal),
        "Kubernetes" => key.StartsWith("kubernetes-conn:", StringComparison.Ordinal),
        "Oracle" => key.StartsWith("oracle-conn:", StringComparison.Ordinal),
        _ => false,
    };

    /// <summary>
    /// Checks only the required fields for the type; extra properties are allowed.
    /// </summary>
    private static void ValidateCredentialJson(string type, byte[] utf8)
    {
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(utf8);
            var root = document.RootElement;
            // A field counts only if it is present, is a JSON string, and is not empty or
            // whitespace.
            bool S(string name) => root.TryGetProperty(name, out var e)
                && e.ValueKind == System.Text.Json.JsonValueKind.String
                && !string.IsNullOrWhiteSpace(e.GetString());
            // This catches wrong/missing required fields without invoking shells
            // or applying target changes.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) throw new CredentialEnvelopeException("CREDENTIAL_SCHEMA_INVALID");
            // Generic accepts an empty Args array, while Exchange needs at least one Services
            // element. An unknown type fails.
            var ok = type switch
            {
                "Apache" => S("ReloadCommand"),
                "Nginx" or "HAProxy" => S("CertPath") && S("KeyPath") && S("ReloadCommand"),
                "F5-BIGIP" => S("Host") && S("Username") && S("Password") && S("Partition"),
                "Generic" => S("Command") && root.TryGetProperty("Args", out var args) && args.ValueKind == System.Text.Json.JsonValueKind.Array,
                "NetScaler" => S("Host") && S("Username") && S("Password"),
                "Cisco-IOS" or "Cisco-ASA" => S("Host") && S("Username") && S("Password") && S("HostKeyFingerprint"),
                "Tomcat" => S("KeystorePath") && S("KeystorePassword") && S("ReloadCommand"),
                "Hypervisor" => S("Host") && S("Username") && S("Password"),
                "SqlServer" => S("InstanceRegistryKey") && S("ServiceName"),
                "Exchange" => root.TryGetProperty("Services", out var services) && services.ValueKind == System.Text.Json.JsonValueKind.Array && services.GetArrayLength() > 0,
                "AWS-ACM" => S("Region") && S("AccessKeyId") && S("SecretAccessKey"),
                "DigitalOcean" => S("ApiToken"),
                "PaloAlto" => S("Host") && S("ApiKey"),
                "Kubernetes" => S("ApiServerUrl") && S("Namespace") && S("SecretName") && S("Token"),
                "Oracle" => S("WalletPath") && S("ReloadCommand"),
                _ => false,
            };
            if (!ok) throw new CredentialEnvelopeException("CREDENTIAL_SCHEMA_INVALID");
        }
        catch (System.Text.Json.JsonException) { throw new CredentialEnvelopeException("CREDENTIAL_SCHEMA_INVALID"); }
    }
}

/// <summary>
/// The code doubles as the exception message.
/// </summary>
public sealed class CredentialEnvelopeException : Exception { public CredentialEnvelopeException(string code) : base(code) { Code = code; } public string Code { get; } }
