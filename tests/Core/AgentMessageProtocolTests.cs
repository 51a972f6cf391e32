/*
 * Tests the signed message protocol between the control plane and agents. Commands and results
 * travel in envelopes whose last field, the signature, starts empty and is filled by an ephemeral
 * signing key. Verification is checked against that key's descriptor, including refusal of
 * tampered envelopes and envelopes checked against another key. The tests also cover how long a
 * descriptor stays valid and how it must bind exactly one P-256 key, the rules for idempotency
 * keys, and which fields of a credential envelope feed its additional authenticated data.
 */
using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Tests;

public sealed class AgentMessageProtocolTests
{
    /// <summary>
    /// A fixed instant makes the descriptor validity offsets in the theory exact and keeps the
    /// timestamps in Unsigned consistent with the key's creation time.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2030, 1, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void SignedCommandVerifiesAndItsPayloadReadsBack()
    {
        using var key = AgentMessageSigningKey.CreateEphemeral(Now);
        var command = new DeployCertificateCommand(new TargetBinding("a", "IIS", "Default", "www.example.com", 443),
            new CertificateMaterial("cert", "chain", "vault://k"), new ExpectedCertificate("01", "AB"));
        // Unsigned builds the envelope with an empty signature, and SignCommand returns a copy
        // that carries the signature.
        var signed = key.SignCommand(Unsigned(key, command));

        Assert.True(AgentMessageProtocol.VerifyCommandSignature(signed, key.Descriptor));
        // An uppercased key id still verifies, so key ids are compared without regard to case.
        Assert.True(AgentMessageProtocol.VerifyCommandSignature(signed with { SigningKeyId = signed.SigningKeyId.ToUpperInvariant() }, key.Descriptor));
        Assert.Equal("certificate.deploy", signed.CommandType);
        var payload = Convert.FromBase64String(signed.CommandPayloadBase64);
        // The serialized payload starts with a "$type" discriminator of "deploy", and
        // DeserializeCommand uses it to rebuild a record equal to the original command.
        Assert.StartsWith("{\"$type\":\"deploy\"", Encoding.UTF8.GetString(payload));
        Assert.Equal(command, AgentMessageProtocol.DeserializeCommand(payload));
    }

    [Fact]
    public void SignedResultVerifiesAndOkAndFailReadBack()
    {
        using var key = AgentMessageSigningKey.CreateEphemeral(Now);
        foreach (var result in new[]
        {
            AgentCommandResult.Ok(new AgentStepResult("install", true)) with { BackupReference = "bak-1", CheckpointVerified = true },
            AgentCommandResult.Fail("TARGET_UNREACHABLE", new AgentStepResult("connect", false, "timeout")),
        })
        {
            var back = AgentMessageProtocol.DeserializeResult(AgentMessageProtocol.SerializeResult(result));
            Assert.Equal((result.Success, result.Error, result.BackupReference, result.CheckpointVerified),
                (back.Success, back.Error, back.BackupReference, back.CheckpointVerified));
            // Steps is checked on its own because Assert.Equal compares two sequences element by
            // element, which the tuple comparison above would not do for a collection field.
            Assert.Equal(result.Steps, back.Steps);

            // The result envelope is built with sequence 7 and an empty signature. Verification
            // fails once the sequence is changed to 8, which shows the sequence is covered by the
            // signature.
            var signed = key.SignResult(new SignedAgentCommandResult(AgentMessageProtocol.Version, AgentMessageProtocol.Algorithm,
                key.Descriptor.KeyId, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 7, Now.ToUnixTimeSeconds(), Nonce(),
                "result-idempotency-key", Convert.ToBase64String(AgentMessageProtocol.SerializeResult(result)), ""));
            Assert.True(AgentMessageProtocol.VerifyResultSignature(signed, key.Descriptor));
            Assert.False(AgentMessageProtocol.VerifyResultSignature(signed with { Sequence = 8 }, key.Descriptor));
        }
    }

    [Theory]
    [InlineData("payload")]
    [InlineData("signature")]
    [InlineData("short-signature")]
    [InlineData("other-key")]
    public void TamperedCommandIsRefused(string change)
    {
        using var key = AgentMessageSigningKey.CreateEphemeral(Now);
        using var other = AgentMessageSigningKey.CreateEphemeral(Now);
        var signed = key.SignCommand(Unsigned(key, new GenerateCsrCommand(["www.example.com"], "ECDSA-P256")));
        var flipped = Convert.FromBase64String(signed.SignatureBase64);
        // Flipping the low bit of byte 10 gives a signature that is the right length but wrong.
        flipped[10] ^= 1;
        // The four cases are: the payload replaced by "{}", the flipped signature, the flipped
        // signature cut to its first 63 bytes, and the untouched envelope checked against another
        // key's descriptor.
        var (envelope, descriptor) = change switch
        {
            "payload" => (signed with { CommandPayloadBase64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")) }, key.Descriptor),
            "signature" => (signed with { SignatureBase64 = Convert.ToBase64String(flipped) }, key.Descriptor),
            "short-signature" => (signed with { SignatureBase64 = Convert.ToBase64String(flipped[..63]) }, key.Descriptor),
            _ => (signed, other.Descriptor),
        };

        // Every tampered case makes verification return false rather than throw.
        Assert.False(AgentMessageProtocol.VerifyCommandSignature(envelope, descriptor));
    }

    [Fact]
    public void SigningRefusesAnotherKeyAndLineBreaks()
    {
        using var key = AgentMessageSigningKey.CreateEphemeral(Now);
        using var other = AgentMessageSigningKey.CreateEphemeral(Now);
        var unsigned = Unsigned(key, new GenerateCsrCommand(["a.example.com"], "RSA-2048"));

        // Signing refuses an envelope that names another key's id, and it refuses a line break
        // inside the idempotency key; each failure is reported by its error code.
        Assert.Equal("MESSAGE_SIGNING_KEY_MISMATCH", Assert.Throws<AgentMessageProtocolException>(
            () => key.SignCommand(unsigned with { SigningKeyId = other.Descriptor.KeyId })).Code);
        Assert.Equal("MESSAGE_CANONICALIZATION_INVALID", Assert.Throws<AgentMessageProtocolException>(
            () => key.SignCommand(unsigned with { IdempotencyKey = "first\nsecond" })).Code);
        // After an explicit Dispose, signing throws ObjectDisposedException; the using
        // declaration's later disposal runs on a key that is already disposed.
        key.Dispose();
        Assert.Throws<ObjectDisposedException>(() => key.SignCommand(unsigned));
    }

    /// <summary>
    /// By these boundaries, the descriptor is valid from 120 seconds before its creation (-121
    /// fails) up to one second short of eight hours after it (28800 seconds fails).
    /// </summary>
    [Theory]
    [InlineData(-120, true)]
    [InlineData(-121, false)]
    [InlineData(8 * 3600 - 1, true)]
    [InlineData(8 * 3600, false)]
    public void DescriptorIsValidFromOneMinuteEarlyWithSkewUntilEightHours(int secondsFromCreation, bool valid)
    {
        using var key = AgentMessageSigningKey.CreateEphemeral(Now);
        Assert.Equal(valid, AgentMessageProtocol.IsValidDescriptor(key.Descriptor, Now.AddSeconds(secondsFromCreation)));
    }

    [Theory]
    [InlineData("upper-key-id", true)]
    [InlineData("foreign-key-id", false)]
    [InlineData("trailing-bytes", false)]
    [InlineData("brainpool256", false)]
    public void DescriptorMustBindOneP256Key(string change, bool valid)
    {
        using var key = AgentMessageSigningKey.CreateEphemeral(Now);
        var d = key.Descriptor;
        // In order: an uppercased key id is still valid; a key id hashed from other bytes is
        // refused; an SPKI with one trailing zero byte is refused; a brainpoolP256r1 key is
        // refused.
        var descriptor = change switch
        {
            "upper-key-id" => d with { KeyId = d.KeyId.ToUpperInvariant() },
            "foreign-key-id" => d with { KeyId = AgentMessageProtocol.HashHex([1]) },
            "trailing-bytes" => WithSpki(d, [.. Convert.FromBase64String(d.PublicKeySpkiBase64), 0]),
            _ => WithSpki(d, ECDsa.Create(ECCurve.NamedCurves.brainpoolP256r1).ExportSubjectPublicKeyInfo()),
        };
        Assert.Equal(valid, AgentMessageProtocol.IsValidDescriptor(descriptor, Now));

        // WithSpki recomputes KeyId as the hash of the new SPKI, so in these cases only the key
        // encoding itself, not an id mismatch, can make the descriptor invalid.
        static AgentMessageSigningKeyDescriptor WithSpki(AgentMessageSigningKeyDescriptor d, byte[] spki) =>
            d with { PublicKeySpkiBase64 = Convert.ToBase64String(spki), KeyId = AgentMessageProtocol.HashHex(spki) };
    }

    /// <summary>
    /// "k" repeated 16 and 200 times is accepted, while 15 and 201 are refused. Letters, digits,
    /// dot, underscore, colon and hyphen pass. Spaces, the non-ASCII "ú" and null are refused.
    /// </summary>
    [Theory]
    [InlineData("k", 16, true)]
    [InlineData("k", 15, false)]
    [InlineData("k", 200, true)]
    [InlineData("k", 201, false)]
    [InlineData("tenant-1.job_2:step-3", 1, true)]
    [InlineData("tenant 1 job 2 step 3", 1, false)]
    [InlineData("cliente-número-1234", 1, false)]
    [InlineData(null, 1, false)]
    public void IdempotencyKeyIsSixteenToTwoHundredSafeAsciiCharacters(string? part, int repeat, bool valid) =>
        Assert.Equal(valid, AgentMessageProtocol.IsValidIdempotencyKey(part is null ? null : string.Concat(Enumerable.Repeat(part, repeat))));

    [Fact]
    public void CredentialEnvelopeAadCoversEveryFieldButTheCiphertext()
    {
        // Every field holds a distinct value, so changing any single one of them is visible in the
        // authenticated data.
        var e = new AgentCredentialEnvelope("v1", "RSA-OAEP-256+A256GCM", "kid", Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            "vault-key", "connection", "password", 100, 200, "nonce", "wrapped", "iv", "ciphertext");
        var aad = AgentCredentialEnvelopeProtocol.BuildAdditionalAuthenticatedData(e);
        // Each copy changes exactly one field other than the ciphertext.
        AgentCredentialEnvelope[] changed =
        [
            e with { Version = "v2" }, e with { Algorithm = "x" }, e with { KeyId = "kid2" },
            e with { TenantPublicId = Guid.NewGuid() }, e with { AgentPublicId = Guid.NewGuid() },
            e with { TargetPublicId = Guid.NewGuid() }, e with { VaultKey = "other" }, e with { Purpose = "other" },
            e with { CredentialType = "other" }, e with { IssuedAtUnixSeconds = 101 }, e with { ExpiresAtUnixSeconds = 201 },
            e with { NonceBase64 = "n2" }, e with { WrappedKeyBase64 = "w2" }, e with { IvBase64 = "iv2" },
        ];

        Assert.All(changed, c => Assert.NotEqual(aad, AgentCredentialEnvelopeProtocol.BuildAdditionalAuthenticatedData(c)));
        // Changing only the ciphertext gives identical authenticated data, so the ciphertext is
        // the one field outside it.
        Assert.Equal(aad, AgentCredentialEnvelopeProtocol.BuildAdditionalAuthenticatedData(e with { CiphertextBase64 = "other" }));
    }

    /// <summary>
    /// The envelope holds the protocol version and algorithm, the key's id, three fresh GUIDs,
    /// sequence 1, issue time Now and expiry five minutes later, a fresh nonce, the command's
    /// idempotency key and type, the Base64 JSON payload, and an empty signature.
    /// </summary>
    private static SignedAgentCommandEnvelope Unsigned(AgentMessageSigningKey key, AgentCommand command) => new(
        AgentMessageProtocol.Version, AgentMessageProtocol.Algorithm, key.Descriptor.KeyId, Guid.NewGuid(), Guid.NewGuid(),
        Guid.NewGuid(), 1, Now.ToUnixTimeSeconds(), Now.AddMinutes(5).ToUnixTimeSeconds(), Nonce(), command.IdempotencyKey,
        AgentMessageProtocol.CommandType(command), Convert.ToBase64String(AgentMessageProtocol.SerializeCommand(command)), "");

    /// <summary>
    /// The nonce is 32 random bytes, Base64-encoded.
    /// </summary>
    private static string Nonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
}
