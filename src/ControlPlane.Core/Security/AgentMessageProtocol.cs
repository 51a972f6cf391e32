/*
 * Serializes agent commands and results to size-capped JSON, and signs and verifies the envelopes
 * that carry them with ECDSA P-256 signatures in fixed 64-byte P1363 form. Each envelope is
 * reduced to a newline-joined canonical string of its fields. The static protocol class checks
 * public-key descriptors and verifies signatures against them. The signing-key class wraps a
 * private key taken from a certificate or generated ephemerally, publishes the matching
 * descriptor, and signs envelopes under a lock. Both sides build their bytes with
 * BuildCommandSigningInput or BuildResultSigningInput, so any change to field order or formatting
 * invalidates every existing signature.
 */
namespace ControlPlane.Core.Security;

using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Commands;

/// <summary>
/// Canonical signed-envelope protocol for agents behind NAT. TLS authenticates the server only; every
/// agent-initiated poll, command and result is independently signed with the agent's local private key.
/// </summary>
public static class AgentMessageProtocol
{
    /// <summary>
    /// Version and Algorithm are compared by exact ordinal equality against descriptor and envelope
    /// fields, and both strings are also embedded in the signed bytes.
    /// </summary>
    public const string Version = "clm-agent-message-v1";
    public const string Algorithm = "ECDSA-P256-SHA256-P1363";
    public const int MaximumCommandLifetimeSeconds = 30 * 60;
    public const int MaximumClockSkewSeconds = 60;
    /// <summary>
    /// 512 * 1024 = 524,288 bytes for a serialized command; the result cap below is 2,097,152
    /// bytes.
    /// </summary>
    public const int MaximumCommandPayloadBytes = 512 * 1024;
    public const int MaximumResultPayloadBytes = 2 * 1024 * 1024;
    public const int MaximumIdempotencyKeyLength = 200;
    public const int ReplayWindowSize = 1024;

    /// <summary>
    /// A P1363 P-256 signature is r followed by s, each 32 bytes, so Verify rejects any other
    /// decoded length before importing a key.
    /// </summary>
    private const int P256SignatureSize = 64;
    private const int NonceSize = 32;
    /// <summary>
    /// The object identifier of the NIST P-256 named curve; IsP256 compares it with the curve OID
    /// exported from a key.
    /// </summary>
    private const string NistP256Oid = "1.2.840.10045.3.1.7";

    /// <summary>
    /// The size is checked after serializing with the generated JSON context, so an oversized
    /// command throws COMMAND_PAYLOAD_TOO_LARGE instead of being returned.
    /// </summary>
    public static byte[] SerializeCommand(AgentCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var payload = JsonSerializer.SerializeToUtf8Bytes(command, AgentMessageJsonContext.Default.AgentCommand);
        if (payload.Length > MaximumCommandPayloadBytes)
        {
            throw new AgentMessageProtocolException("COMMAND_PAYLOAD_TOO_LARGE");
        }
        return payload;
    }

    public static AgentCommand DeserializeCommand(ReadOnlySpan<byte> payload)
    {
        // An empty span is rejected along with oversized input because it can never hold a JSON
        // object.
        if (payload.Length is 0 or > MaximumCommandPayloadBytes)
        {
            throw new AgentMessageProtocolException("COMMAND_PAYLOAD_SIZE_INVALID");
        }
        try
        {
            // The ?? covers a JSON literal null, which deserializes to null rather than throwing.
            // The exception thrown there is not a JsonException, so it passes through the catch
            // unchanged.
            return JsonSerializer.Deserialize(payload, AgentMessageJsonContext.Default.AgentCommand)
                ?? throw new AgentMessageProtocolException("COMMAND_PAYLOAD_INVALID");
        }
        catch (JsonException)
        {
            throw new AgentMessageProtocolException("COMMAND_PAYLOAD_INVALID");
        }
    }

    /// <summary>
    /// Mirrors SerializeCommand, with the larger 2 MiB result cap.
    /// </summary>
    public static byte[] SerializeResult(AgentCommandResult result)
    {
        ArgumentNullException.ThrowIfNull(result);
        var payload = JsonSerializer.SerializeToUtf8Bytes(result, AgentMessageJsonContext.Default.AgentCommandResult);
        if (payload.Length > MaximumResultPayloadBytes)
        {
            throw new AgentMessageProtocolException("RESULT_PAYLOAD_TOO_LARGE");
        }
        return payload;
    }

    public static AgentCommandResult DeserializeResult(ReadOnlySpan<byte> payload)
    {
        if (payload.Length is 0 or > MaximumResultPayloadBytes)
        {
            throw new AgentMessageProtocolException("RESULT_PAYLOAD_SIZE_INVALID");
        }
        try
        {
            return JsonSerializer.Deserialize(payload, AgentMessageJsonContext.Default.AgentCommandResult)
                ?? throw new AgentMessageProtocolException("RESULT_PAYLOAD_INVALID");
        }
        catch (JsonException)
        {
            throw new AgentMessageProtocolException("RESULT_PAYLOAD_INVALID");
        }
    }

    /// <summary>
    /// The type patterns never match null, so a null command falls to the discard arm and throws
    /// COMMAND_TYPE_UNSUPPORTED.
    /// </summary>
    public static string CommandType(AgentCommand command) => command switch
    {
        GenerateCsrCommand => "certificate.generate-csr",
        DeployCertificateCommand => "certificate.deploy",
        StoreTargetConnectionCommand => "target.store-connection",
        ScanEndpointsCommand => "discovery.scan-endpoints",
        TestTargetConnectionCommand => "target.test-connection",
        EnumerateTargetEndpointsCommand => "target.enumerate-endpoints",
        DiscoverTargetCommand => "target.discover",
        ReprofilePackageCommand => "agent.reprofile-package",
        EnumerateVmsCommand => "discovery.enumerate-vms",
        PublishHttpChallengeCommand => "certificate.publish-http-challenge",
        SetTransportCommand => "agent.set-transport",
        _ => throw new AgentMessageProtocolException("COMMAND_TYPE_UNSUPPORTED"),
    };

    /// <summary>
    /// Accepts 16 to 200 characters drawn only from ASCII letters, digits and - . : _ and rejects
    /// null. For example, "abc" fails on length, while a 36-character hyphenated GUID string
    /// passes. None of the allowed characters is a newline, which Canonical would reject.
    /// </summary>
    public static bool IsValidIdempotencyKey(string? value) =>
        value is { Length: >= 16 and <= MaximumIdempotencyKeyLength } &&
        value.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_');

    /// <summary>
    /// A descriptor must carry the exact version and algorithm and a 64-hex-character key id (the
    /// length of a SHA-256 hex digest). Its NotBefore may lie at most 60 seconds after now, and
    /// ExpiresAtUtc equal to now already counts as expired.
    /// </summary>
    public static bool IsValidDescriptor(AgentMessageSigningKeyDescriptor? descriptor, DateTimeOffset now)
    {
        if (descriptor is null || descriptor.Version != Version || descriptor.Algorithm != Algorithm ||
            descriptor.KeyId is not { Length: 64 } || !descriptor.KeyId.All(Uri.IsHexDigit) ||
            string.IsNullOrWhiteSpace(descriptor.PublicKeySpkiBase64) ||
            descriptor.NotBeforeUtc > now.AddSeconds(MaximumClockSkewSeconds) ||
            descriptor.ExpiresAtUtc <= now)
        {
            return false;
        }
        byte[] spki;
        try
        {
            spki = Convert.FromBase64String(descriptor.PublicKeySpkiBase64);
            // A DER P-256 SubjectPublicKeyInfo with an uncompressed point is 91 bytes, inside the
            // 80 to 160 window. The key id must equal the SHA-256 hex of these exact bytes,
            // compared case-insensitively, which binds the id to the key.
            if (spki.Length is < 80 or > 160 ||
                !string.Equals(HashHex(spki), descriptor.KeyId, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            using var key = ECDsa.Create();
            // Requiring read == spki.Length rejects trailing bytes after the DER structure, and
            // IsP256 rejects keys on any other curve.
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            return read == spki.Length && IsP256(key);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    public static bool VerifyCommandSignature(SignedAgentCommandEnvelope envelope, AgentMessageSigningKeyDescriptor descriptor)
    {
        // This method does not check the descriptor's validity window. It only requires matching
        // key ids and then rebuilds the canonical input from the envelope's own fields.
        if (!string.Equals(envelope.SigningKeyId, descriptor.KeyId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return Verify(descriptor.PublicKeySpkiBase64, BuildCommandSigningInput(envelope), envelope.SignatureBase64);
    }

    public static bool VerifyResultSignature(SignedAgentCommandResult result, AgentMessageSigningKeyDescriptor descriptor)
    {
        if (!string.Equals(result.SigningKeyId, descriptor.KeyId, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return Verify(descriptor.PublicKeySpkiBase64, BuildResultSigningInput(result), result.SignatureBase64);
    }

    public static byte[] DecodeBase64(string? value, int exactLength, string errorCode)
    {
        // A string encoding n bytes has ceil(n/3)*4 characters, and 4 more are allowed as slack.
        // For exactLength 32 the limit is (34/3)*4+4 = 48 characters, against the 44 a 32-byte
        // value needs. The decoded length must then match exactly.
        if (string.IsNullOrWhiteSpace(value) || value.Length > ((exactLength + 2) / 3) * 4 + 4)
        {
            throw new AgentMessageProtocolException(errorCode);
        }
        try
        {
            var decoded = Convert.FromBase64String(value);
            // The AgentMessageProtocolException thrown here is not caught by the FormatException
            // handler, so it reaches the caller with the same code.
            if (decoded.Length != exactLength)
            {
                throw new AgentMessageProtocolException(errorCode);
            }
            return decoded;
        }
        catch (FormatException)
        {
            throw new AgentMessageProtocolException(errorCode);
        }
    }

    public static byte[] DecodePayload(string? value, int maximumBytes, string errorCode)
    {
        // Same bound as DecodeBase64, using the maximum instead. For 524,288 bytes the limit is
        // (524,290/3)*4+4 = 699,056 characters. After decoding, an empty result is also rejected.
        if (string.IsNullOrWhiteSpace(value) || value.Length > ((maximumBytes + 2) / 3) * 4 + 4)
        {
            throw new AgentMessageProtocolException(errorCode);
        }
        try
        {
            var decoded = Convert.FromBase64String(value);
            if (decoded.Length is 0 || decoded.Length > maximumBytes)
            {
                throw new AgentMessageProtocolException(errorCode);
            }
            return decoded;
        }
        catch (FormatException)
        {
            throw new AgentMessageProtocolException(errorCode);
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters. It is the key id derivation shared by
    /// IsValidDescriptor and the signing-key constructor.
    /// </summary>
    public static string HashHex(ReadOnlySpan<byte> value) =>
        Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    internal static bool IsP256(ECDsa key)
    {
        // A key size of 256 is a cheap first filter; the curve OID check that follows separates
        // P-256 from other 256-bit curves.
        if (key.KeySize != 256)
        {
            return false;
        }
        try
        {
            var parameters = key.ExportParameters(false);
            return string.Equals(parameters.Curve.Oid.Value, NistP256Oid, StringComparison.Ordinal);
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// The field order defines the protocol. Guids use lowercase "D" form, numbers use invariant
    /// digits, and the key id is lowercased, so a case difference in SigningKeyId does not change
    /// the bytes. The leading "clm-signed-command-v1" line makes command input differ from result
    /// input even when the other fields coincide.
    /// </summary>
    internal static byte[] BuildCommandSigningInput(SignedAgentCommandEnvelope envelope) => Canonical(
        "clm-signed-command-v1", envelope.Version, envelope.Algorithm, envelope.SigningKeyId.ToLowerInvariant(),
        Lower(envelope.TenantPublicId), Lower(envelope.AgentPublicId), Lower(envelope.MessageId), Number(envelope.Sequence),
        Number(envelope.IssuedAtUnixSeconds), Number(envelope.ExpiresAtUnixSeconds), envelope.NonceBase64,
        envelope.IdempotencyKey, envelope.CommandType, envelope.CommandPayloadBase64);

    /// <summary>
    /// Results sign CompletedAtUnixSeconds in place of the issued and expiry times and carry no
    /// command type, so they use their own leading label.
    /// </summary>
    internal static byte[] BuildResultSigningInput(SignedAgentCommandResult result) => Canonical(
        "clm-signed-result-v1", result.Version, result.Algorithm, result.SigningKeyId.ToLowerInvariant(),
        Lower(result.TenantPublicId), Lower(result.AgentPublicId), Lower(result.MessageId), Number(result.Sequence),
        Number(result.CompletedAtUnixSeconds), result.NonceBase64, result.IdempotencyKey, result.ResultPayloadBase64);

    private static bool Verify(string spkiBase64, byte[] input, string signatureBase64)
    {
        byte[] spki;
        byte[] signature;
        try
        {
            // Any Base64 failure in the key or the signature yields false rather than an
            // exception.
            spki = Convert.FromBase64String(spkiBase64);
            signature = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return false;
        }
        if (signature.Length != P256SignatureSize)
        {
            return false;
        }
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            // The checks short-circuit in order: no trailing DER bytes, then P-256, and only then
            // the SHA-256 verification over the canonical input.
            return read == spki.Length && IsP256(key) && key.VerifyData(
                input, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (CryptographicException)
        {
            return false;
        }
        finally
        {
            // Both decoded buffers are zeroed whether verification succeeds, fails or throws.
            CryptographicOperations.ZeroMemory(spki);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    private static byte[] Canonical(params string[] fields)
    {
        // The newline is the field separator, so a field containing one would make inputs
        // ambiguous. For example, ["a\nb","c"] and ["a","b\nc"] would both join to "a\nb\nc".
        if (fields.Any(static f => f.Contains('\n') || f.Contains('\r')))
        {
            throw new AgentMessageProtocolException("MESSAGE_CANONICALIZATION_INVALID");
        }
        return Encoding.UTF8.GetBytes(string.Join('\n', fields));
    }

    private static string Lower(Guid value) => value.ToString("D").ToLowerInvariant();
    /// <summary>
    /// The invariant culture keeps numbers such as negative sequences free of culture-specific
    /// signs or separators.
    /// </summary>
    private static string Number(long value) => value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Agent-side private key. The verified portal identity and local configuration remain authoritative.</summary>
public sealed class AgentMessageSigningKey : IDisposable
{
    /// <summary>
    /// Owned by this instance once the constructor succeeds, and released by Dispose.
    /// </summary>
    private readonly ECDsa privateKey;
    /// <summary>
    /// Serializes Sign and Dispose, so SignData never runs on a key that another thread has already
    /// disposed.
    /// </summary>
    private readonly object gate = new();
    private bool disposed;

    private AgentMessageSigningKey(ECDsa privateKey, DateTimeOffset notBefore, DateTimeOffset expiresAt)
    {
        // The curve is checked before the key is stored. On failure the exception leaves the key
        // with the caller, who still owns it.
        if (!AgentMessageProtocol.IsP256(privateKey))
        {
            throw new CryptographicException("Agent message signing requires ECDSA P-256.");
        }
        this.privateKey = privateKey;
        var spki = privateKey.ExportSubjectPublicKeyInfo();
        Descriptor = new(
            AgentMessageProtocol.Version,
            AgentMessageProtocol.HashHex(spki),
            AgentMessageProtocol.Algorithm,
            Convert.ToBase64String(spki),
            notBefore,
            expiresAt);
        // Only the Base64 copy is kept in the descriptor, so the raw exported bytes are cleared.
        CryptographicOperations.ZeroMemory(spki);
    }

    public AgentMessageSigningKeyDescriptor Descriptor { get; }

    /// <summary>
    /// GetECDsaPrivateKey returns null for non-EC keys. If FromKeyAndCertificate throws, the key
    /// obtained here is disposed, since no caller holds it.
    /// </summary>
    public static AgentMessageSigningKey FromCertificate(X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        if (!certificate.HasPrivateKey)
        {
            throw new CryptographicException("The message signing certificate has no private key.");
        }
        var key = certificate.GetECDsaPrivateKey()
            ?? throw new CryptographicException("The message signing certificate must use ECDSA P-256.");
        try
        {
            return FromKeyAndCertificate(key, certificate);
        }
        catch
        {
            key.Dispose();
            throw;
        }
    }

    /// <summary>Caller retains key ownership if this method throws; the signing key owns it only after success.</summary>
    public static AgentMessageSigningKey FromKeyAndCertificate(ECDsa privateKey, X509Certificate2 certificate)
    {
        ArgumentNullException.ThrowIfNull(privateKey);
        ArgumentNullException.ThrowIfNull(certificate);
        // Exactly one key-usage extension must be present and it must include DigitalSignature; no
        // extension or several of them both fail. The certificate's NotBefore and NotAfter become
        // the descriptor window, converted to UTC.
        var keyUsages = certificate.Extensions
            .OfType<X509KeyUsageExtension>()
            .ToArray();
        if (keyUsages is not [{ KeyUsages: var usage }] ||
            !usage.HasFlag(X509KeyUsageFlags.DigitalSignature))
        {
            throw new CryptographicException("The message signing certificate does not permit digital signatures.");
        }
        return new AgentMessageSigningKey(privateKey, certificate.NotBefore.ToUniversalTime(), certificate.NotAfter.ToUniversalTime());
    }

    /// <summary>
    /// Generates a fresh P-256 key. The overload sets the window from one minute before now to
    /// eight hours after, so a now of 12:00 gives 11:59 to 20:00.
    /// </summary>
    public static AgentMessageSigningKey CreateEphemeral(DateTimeOffset now) =>
        CreateEphemeral(ECDsa.Create(ECCurve.NamedCurves.nistP256), now);

    /// <summary>Caller retains key ownership if this throws; the signing key owns it only after success.</summary>
    public static AgentMessageSigningKey CreateEphemeral(ECDsa privateKey, DateTimeOffset now) =>
        new(privateKey, now.AddMinutes(-1), now.AddHours(8));

    /// <summary>
    /// The envelope must already carry this key's id, version and algorithm, or it throws
    /// MESSAGE_SIGNING_KEY_MISMATCH. The signature covers the canonical fields, which exclude
    /// SignatureBase64, and the `with` copy leaves the input record unchanged.
    /// </summary>
    public SignedAgentCommandEnvelope SignCommand(SignedAgentCommandEnvelope unsigned)
    {
        EnsureDescriptor(unsigned.SigningKeyId, unsigned.Version, unsigned.Algorithm);
        return unsigned with { SignatureBase64 = Sign(AgentMessageProtocol.BuildCommandSigningInput(unsigned)) };
    }

    public SignedAgentCommandResult SignResult(SignedAgentCommandResult unsigned)
    {
        EnsureDescriptor(unsigned.SigningKeyId, unsigned.Version, unsigned.Algorithm);
        return unsigned with { SignatureBase64 = Sign(AgentMessageProtocol.BuildResultSigningInput(unsigned)) };
    }

    private string Sign(byte[] input)
    {
        lock (gate)
        {
            // Signing after Dispose throws ObjectDisposedException instead of touching the
            // released key.
            ObjectDisposedException.ThrowIf(disposed, this);
            return Convert.ToBase64String(privateKey.SignData(
                input,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        }
    }

    private void EnsureDescriptor(string keyId, string version, string algorithm)
    {
        if (version != AgentMessageProtocol.Version || algorithm != AgentMessageProtocol.Algorithm ||
            !string.Equals(keyId, Descriptor.KeyId, StringComparison.OrdinalIgnoreCase))
        {
            throw new AgentMessageProtocolException("MESSAGE_SIGNING_KEY_MISMATCH");
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // A repeated Dispose returns early, so the key is released only once.
            if (disposed)
            {
                return;
            }
            disposed = true;
            privateKey.Dispose();
        }
    }
}
