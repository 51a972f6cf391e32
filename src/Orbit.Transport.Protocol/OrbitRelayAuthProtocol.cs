namespace Orbit.Transport.Protocol;

using System.Buffers;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// Proof of identity in the relay handshake: an ECDSA/SHA-256 signature over a transcript of the
/// role, the relay's challenge, the channel binding and the signing time.
/// </summary>
public static class OrbitRelayAuthProtocol
{
    private static readonly byte[] Label = Encoding.ASCII.GetBytes("orbit-relay-v2/auth");

    /// <summary>Lower-case hex SHA-256 of the SubjectPublicKeyInfo.</summary>
    public static string KeyId(ReadOnlySpan<byte> subjectPublicKeyInfo) =>
        Convert.ToHexStringLower(SHA256.HashData(subjectPublicKeyInfo));

    public static OrbitRelayAuth Sign(ECDsa key, string role, ReadOnlySpan<byte> challenge,
        ReadOnlySpan<byte> channelBinding, DateTimeOffset time)
    {
        long seconds = time.ToUnixTimeSeconds();
        return new OrbitRelayAuth(seconds, Convert.ToBase64String(
            key.SignData(Transcript(role, challenge, channelBinding, seconds), HashAlgorithmName.SHA256)));
    }

    /// <summary>
    /// Relay side: true only when the hello's key id names its public key and the signature by that
    /// key covers the hello's role, the challenge sent and the relay's own channel binding.
    /// </summary>
    public static bool Verify(OrbitRelayHello hello, OrbitRelayAuth auth, ReadOnlySpan<byte> challenge,
        ReadOnlySpan<byte> channelBinding)
    {
        try
        {
            byte[] spki = Convert.FromBase64String(hello.PublicKeyBase64);
            if (KeyId(spki) != hello.KeyId) return false;
            using ECDsa key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out _);
            return key.VerifyData(Transcript(hello.Role, challenge, channelBinding, auth.TimestampUnixSeconds),
                Convert.FromBase64String(auth.SignatureBase64), HashAlgorithmName.SHA256);
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>Each variable part is length-prefixed, so no two inputs share a transcript.</summary>
    private static byte[] Transcript(string role, ReadOnlySpan<byte> challenge, ReadOnlySpan<byte> channelBinding,
        long unixSeconds)
    {
        ArrayBufferWriter<byte> writer = new();
        Append(writer, Label);
        Append(writer, Encoding.UTF8.GetBytes(role));
        Append(writer, challenge);
        Append(writer, channelBinding);
        BinaryPrimitives.WriteInt64BigEndian(writer.GetSpan(8), unixSeconds);
        writer.Advance(8);
        return writer.WrittenSpan.ToArray();
    }

    private static void Append(ArrayBufferWriter<byte> writer, ReadOnlySpan<byte> part)
    {
        BinaryPrimitives.WriteInt32BigEndian(writer.GetSpan(4), part.Length);
        writer.Advance(4);
        writer.Write(part);
    }
}
