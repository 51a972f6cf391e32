/*
 * Tests several security policies. Host-profile normalisation must keep only known, bounded
 * values, and a broken vault anchor must be dropped. Transport mode names must be exact. The
 * management TLS callback is checked with and without a certificate pin. The offline
 * queued-command codec is encoded, decoded and fed malformed bytes. SSH host key pins are
 * normalised, refused in other forms and then verified.
 */
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Tests;

public sealed class SecurityPolicyTests
{
    [Fact]
    public void HostProfileKeepsOnlyBoundedKnownValues()
    {
        // The anchor is generation 1, sequence 0, and a head of 64 'A' characters.
        var anchor = new AgentVaultAnchorDescriptor(1, 0, new string('A', 64));
        var profile = AgentHostProfilePolicy.Normalise(new AgentHostProfileDescriptor("  " + new string('o', 100) + " ", "tpm",
            anchor, "Quantum", true, " 1.2.3 ", "osx-arm64", " "));

        // The OS name is trimmed and cut to 80 characters, the unknown levels "tpm" and "Quantum"
        // become Unknown, and the version is trimmed. The last two arguments do not survive,
        // matching the shorter expected record.
        Assert.Equal(new AgentHostProfileDescriptor(new string('o', 80), AgentVaultProtectionLevel.Unknown,
            anchor, AgentVaultProtectionLevel.Unknown, true, "1.2.3"), profile);
        Assert.Equal(new AgentHostProfileDescriptor(null, AgentVaultProtectionLevel.Unknown), AgentHostProfilePolicy.Normalise(null));
        // Nothing is passed for vault-protection capability, so it stays null.
        Assert.Null(AgentHostProfilePolicy.Normalise(new(null, "Tpm", null, null)).VaultProtectionCapable);
    }

    /// <summary>
    /// The anchor is dropped for generation 0, a negative sequence, a 63-character head, or a head
    /// with a non-hex character.
    /// </summary>
    [Theory]
    [InlineData(0, 0, 'a', 64)]
    [InlineData(1, -1, 'a', 64)]
    [InlineData(1, 0, 'a', 63)]
    [InlineData(1, 0, 'g', 64)]
    public void BrokenVaultAnchorIsDropped(long generation, long sequence, char headChar, int headLength) =>
        Assert.Null(AgentHostProfilePolicy.Normalise(new(null, "Os", new(generation, sequence, new string(headChar, headLength)))).VaultAnchor);

    /// <summary>
    /// Modes are compared with case, so "directmtls" fails; a null descriptor also fails.
    /// </summary>
    [Theory]
    [InlineData("DirectMtls", true)]
    [InlineData("OrbitRelay", true)]
    [InlineData("directmtls", false)]
    [InlineData(null, false)]
    public void TransportModeIsOneOfTwo(string? mode, bool valid) =>
        Assert.Equal(valid, AgentTransportDescriptorPolicy.IsValid(mode is null ? null : new AgentTransportDescriptor(mode)));

    [Fact]
    public void ManagementPinDecidesAloneAndNoPinNeedsACleanChain()
    {
        using var rsa = RSA.Create(2048);
        using var cert = new CertificateRequest("CN=management", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // The pin is the lowercase SHA-256 of the certificate's DER bytes, written as
        // colon-separated hex pairs.
        var pin = string.Join(':', Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant().Chunk(2).Select(c => new string(c)));

        // A matching pin accepts even with chain errors. A wrong pin (its first three characters
        // dropped) is refused even with no errors, and a null certificate is refused.
        Assert.True(ManagementTlsPinning.BuildCallback(pin, "m")(null!, cert, null, SslPolicyErrors.RemoteCertificateChainErrors));
        Assert.False(ManagementTlsPinning.BuildCallback(pin[3..], "m")(null!, cert, null, SslPolicyErrors.None));
        Assert.False(ManagementTlsPinning.BuildCallback(pin, "m")(null!, null, null, SslPolicyErrors.None));

        var warnings = new List<string>();
        var previous = ManagementTlsPinning.WarnSink;
        // The warning sink is swapped out to capture warnings and restored before the assertions
        // run.
        ManagementTlsPinning.WarnSink = warnings.Add;
        // " :: " holds no hex and counts as no pin, and a fresh GUID keeps this callback's name
        // distinct from any other.
        var unpinned = ManagementTlsPinning.BuildCallback(" :: ", "unpinned-" + Guid.NewGuid());
        var verdicts = (unpinned(null!, cert, null, SslPolicyErrors.None), unpinned(null!, cert, null, SslPolicyErrors.RemoteCertificateChainErrors));
        ManagementTlsPinning.WarnSink = previous;
        // Without a pin, the verdict follows the chain: no errors accepts and chain errors refuse.
        // Across both calls only one warning is raised.
        Assert.Equal((true, false), verdicts);
        Assert.Single(warnings);
    }

    [Fact]
    public void QueuedCommandEncodesAndDecodesBack()
    {
        var decoded = AgentQueuedCommandPayloadCodec.Decode(AgentQueuedCommandPayloadCodec.Encode("key-0123456789abc", "certificate.deploy", [1, 2, 3]));
        Assert.Equal(("key-0123456789abc", "certificate.deploy"), (decoded.IdempotencyKey, decoded.CommandType));
        Assert.Equal([1, 2, 3], decoded.CommandPayload);
        Assert.Throws<AgentMessageProtocolException>(() => AgentQueuedCommandPayloadCodec.Encode("key-0123456789abc", "a\nb", [1]));
        // A line break in the command type and a 9-character idempotency key are both refused when
        // encoding.
        Assert.Throws<AgentMessageProtocolException>(() => AgentQueuedCommandPayloadCodec.Encode("short-key", "t", [1]));
    }

    [Theory]
    [InlineData("trailing")]
    [InlineData("empty-payload")]
    [InlineData("negative-length")]
    [InlineData("bad-utf8")]
    [InlineData("short-key")]
    public void MalformedQueuedCommandIsRefused(string change)
    {
        // The encoding starts with a 4-byte big-endian length and the 17 key bytes, which is why
        // the key's fields end at offset 21. It ends with a 4-byte length and the 3 payload bytes,
        // which is why the last 7 bytes are cut.
        byte[] encoded = AgentQueuedCommandPayloadCodec.Encode("key-0123456789abc", "t", [1, 2, 3]);
        // The malformed forms are: one trailing byte, a zero payload length, a length of
        // 0xFFFFFFFD (-3 as a signed 32-bit value), 0xC3 followed by 'e' (not a valid UTF-8
        // sequence), and a 3-character key.
        byte[] bad = change switch
        {
            "trailing" => [.. encoded, 0],
            "empty-payload" => [.. encoded[..^7], 0, 0, 0, 0],
            "negative-length" => [.. encoded[..^7], 0xFF, 0xFF, 0xFF, 0xFD, 1, 2, 3],
            "bad-utf8" => [.. encoded[..4], 0xC3, .. encoded[5..]],
            _ => [0, 0, 0, 3, .. "key"u8, .. encoded[21..]],
        };
        Assert.Equal("OFFLINE_COMMAND_PAYLOAD_INVALID", Assert.Throws<AgentMessageProtocolException>(() => AgentQueuedCommandPayloadCodec.Decode(bad)).Code);
    }

    [Fact]
    public void SshPinAcceptsSha256FormsAndRefusesTheRest()
    {
        // The raw pin is the unpadded Base64 SHA-256 of the key, 43 characters long.
        var raw = Convert.ToBase64String(SHA256.HashData("host key"u8)).TrimEnd('=');
        // The "SHA256:" prefix is matched without regard to case, surrounding spaces are trimmed,
        // and Base64 padding is stripped.
        Assert.All(new[] { "SHA256:" + raw, " sha256:" + raw + "= ", raw + "=" }, f => Assert.Equal(raw, SshHostKeyPin.Normalize(f)));
        // An empty string, a colon-hex fingerprint, a 40-character prefix and a fingerprint with
        // extra characters are all refused.
        Assert.All(new[] { "", "aa:bb:cc:dd:ee:ff:00:11:22:33:44:55:66:77:88:99", raw[..40], raw + "AAAA" },
            f => Assert.Throws<ArgumentException>(() => SshHostKeyPin.Normalize(f)));

        var verification = new SshHostKeyVerification("host", "SHA256:" + raw);
        // Before any key has been presented, EnsureVerified throws.
        Assert.Throws<SshHostKeyMismatchException>(verification.EnsureVerified);
        // Base64 is case-sensitive, so a lowercased fingerprint is refused and is then reported as
        // the presented fingerprint.
        Assert.False(verification.Accept(raw.ToLowerInvariant()));
        Assert.Equal(raw.ToLowerInvariant(), Assert.Throws<SshHostKeyMismatchException>(verification.EnsureVerified).PresentedFingerprint);
        // The correct fingerprint with padding is accepted, after which EnsureVerified passes.
        Assert.True(verification.Accept(raw + "="));
        verification.EnsureVerified();
    }
}
