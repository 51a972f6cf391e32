namespace Agent.Crypto;

/// <summary>
/// The custodian of a vault's master key: wraps the key before it is written to disk and unwraps it
/// when the vault reads it back.
/// </summary>
public interface IMasterKeyProtector
{
    /// <summary>The level recorded in the vault: "File", "Os" or "Tpm".</summary>
    string ProtectionLevel { get; }

    byte[] Protect(ReadOnlySpan<byte> masterKey);

    byte[] Unprotect(ReadOnlySpan<byte> blob);
}
