using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;

namespace Agent.Crypto;

/// <summary>
/// Wraps the master key with an RSA key that lives in the TPM, through the CNG Platform Crypto
/// Provider. Windows only.
/// </summary>
public sealed class WindowsCngTpmProtector(string? keyName, bool machineKey) : IMasterKeyProtector
{
    private const string PlatformProvider = "Microsoft Platform Crypto Provider";
    private const string DefaultKeyName = "CLM Orbit vault master key";
    private readonly string name = keyName ?? DefaultKeyName;

    public string ProtectionLevel => "Tpm";

    /// <summary>
    /// Null where the platform provider cannot be opened, that is where there is no TPM. The lookup
    /// creates nothing; the TPM key is made by the first <see cref="Protect"/>.
    /// </summary>
    public static IMasterKeyProtector? TryCreate(string? keyName, bool machineKey)
    {
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            CngKey.Exists(keyName ?? DefaultKeyName, new CngProvider(PlatformProvider), OpenOptions(machineKey));
            return new WindowsCngTpmProtector(keyName, machineKey);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    public byte[] Protect(ReadOnlySpan<byte> masterKey)
    {
        using var rsa = OpenRsa(create: true);
        return rsa.Encrypt(masterKey.ToArray(), RSAEncryptionPadding.OaepSHA256);
    }

    public byte[] Unprotect(ReadOnlySpan<byte> blob)
    {
        using var rsa = OpenRsa(create: false);
        return rsa.Decrypt(blob.ToArray(), RSAEncryptionPadding.OaepSHA256);
    }

    private RSA OpenRsa(bool create)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("El protector TPM de CNG sólo existe en Windows.");
        }
        var provider = new CngProvider(PlatformProvider);
        using var key = create && !CngKey.Exists(name, provider, OpenOptions(machineKey))
            ? CngKey.Create(CngAlgorithm.Rsa, name, new CngKeyCreationParameters
            {
                Provider = provider,
                KeyCreationOptions = machineKey ? CngKeyCreationOptions.MachineKey : CngKeyCreationOptions.None,
                Parameters = { new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None) },
            })
            : CngKey.Open(name, provider, OpenOptions(machineKey));
        // RSACng takes its own handle to the key.
        return new RSACng(key);
    }

    private static CngKeyOpenOptions OpenOptions(bool machineKey) =>
        machineKey ? CngKeyOpenOptions.MachineKey : CngKeyOpenOptions.None;
}

/// <summary>
/// Seals the master key to the TPM with <c>systemd-creds encrypt --with-key=tpm2</c> and opens it
/// with <c>systemd-creds decrypt</c>; the credential name is bound into the blob.
/// </summary>
public sealed class Tpm2SystemdCredsProtector(string? credentialName, string? tpm2Device) : IMasterKeyProtector
{
    private const string Tool = "systemd-creds";
    private readonly string name = credentialName ?? "clm-orbit-vault-master-key";

    public string ProtectionLevel => "Tpm";

    /// <summary>
    /// Null on Windows, where systemd-creds is missing, and where <c>systemd-creds has-tpm2</c> does
    /// not answer a full yes (exit 0).
    /// </summary>
    public static IMasterKeyProtector? TryCreate(string? credentialName, string? tpm2Device)
    {
        if (OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            return Run(["has-tpm2"], []).ExitCode == 0 ? new Tpm2SystemdCredsProtector(credentialName, tpm2Device) : null;
        }
        catch (Win32Exception)
        {
            return null;
        }
    }

    public byte[] Protect(ReadOnlySpan<byte> masterKey) => Creds("encrypt", masterKey, "--with-key=tpm2");

    public byte[] Unprotect(ReadOnlySpan<byte> blob) => Creds("decrypt", blob);

    private byte[] Creds(string verb, ReadOnlySpan<byte> input, params string[] options)
    {
        List<string> arguments = [verb, "--name=" + name, "--newline=no", .. options];
        if (tpm2Device is not null)
        {
            arguments.Add("--tpm2-device=" + tpm2Device);
        }
        // "-" "-": the key goes in by stdin and the result comes out by stdout, never to a file.
        var (exitCode, output, error) = Run([.. arguments, "-", "-"], input.ToArray());
        if (exitCode != 0)
        {
            throw new CryptographicException($"systemd-creds {verb} con el TPM falló (código {exitCode}): {error.Trim()}");
        }
        return output;
    }

    private static (int ExitCode, byte[] Output, string Error) Run(List<string> arguments, byte[] input)
    {
        var start = new ProcessStartInfo(Tool)
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        arguments.ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        var error = process.StandardError.ReadToEndAsync();
        using var output = new MemoryStream();
        var copy = process.StandardOutput.BaseStream.CopyToAsync(output);
        process.StandardInput.BaseStream.Write(input);
        process.StandardInput.Close();
        copy.Wait();
        process.WaitForExit();
        CryptographicOperations.ZeroMemory(input);
        return (process.ExitCode, output.ToArray(), error.Result);
    }
}
