using System.Security.Cryptography;
using System.Text;
using ControlPlane.Core.Contracts;


namespace Agent.Crypto;
/// <summary>
/// Stores each secret as its own file, encrypted with DPAPI at machine scope, so any process on the
/// same machine can decrypt it.
/// </summary>
public sealed class DpapiSecretStore:ISecretStore
{
    private readonly string dir;
    private const string RefPrefix="agent-vault://";

    public DpapiSecretStore(string vaultDirectory){dir=vaultDirectory;}

    public Task<string> StoreAsync(string logicalName,string secretValue,CancellationToken ct)
    {Directory.CreateDirectory(dir);var id=Guid.NewGuid().ToString("N");Protect(id,secretValue);return Task.FromResult(RefPrefix+id);}

    /// <summary>
    /// Guarda un secreto bajo un NOMBRE estable, no bajo referencia aleatoria nueva.
    /// Para llaves de cifrado que dan identidad a datos ya existentes: cada llamada a
    /// StoreAsync guarda un secreto NUEVO con su propia referencia, y ninguna puede
    /// superponerse sobre la anterior.
    /// </summary>
    public Task PutNamedAsync(string name,string value,CancellationToken ct)
    {Directory.CreateDirectory(dir);Protect(NamedFile(name),value);return Task.CompletedTask;}

    public Task<string> ResolveAsync(string secretRef,CancellationToken ct)
    {
        // A reference without the prefix is treated as a name and hashed, so both kinds of
        // reference end up inside the vault directory.
        var fileName=secretRef.StartsWith(RefPrefix,StringComparison.Ordinal)
            ?secretRef[RefPrefix.Length..]
            :NamedFile(secretRef);   // sin prefijo se resuelve como nombre estable
        return Task.FromResult(Unprotect(fileName,secretRef));
    }

    /// <summary>
    /// Hashing the name gives a fixed-length hex file name with no path characters, whatever the
    /// caller passes; the same name always maps to the same file.
    /// </summary>
    private static string NamedFile(string name)=>"named-"+Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(name)));

    private void Protect(string fileName,string value)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("DPAPI agent vault is only available on Windows.");

        byte[] valueBytes=Encoding.UTF8.GetBytes(value);
        byte[] protectedBytes=ProtectedData.Protect(valueBytes,null,DataProtectionScope.LocalMachine);
        // The temporary file sits in the same directory, so the move replaces the target in one
        // rename and readers never see a half-written file.
        String path=SafePath(fileName),tempPath=SafePath($".{fileName}.{Guid.NewGuid():N}.tmp");
        try{
            // CreateNew fails if the temporary name already exists, and flushToDisk makes the
            // bytes durable before the rename.
            using(var stream=new FileStream(tempPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(protectedBytes);stream.Flush(flushToDisk:true);}
            File.Move(tempPath,path,overwrite:true);
        }
        finally
        {
            // Only leaves a temporary file behind if the write or the move failed; after a
            // successful move it no longer exists.
            if(File.Exists(tempPath))File.Delete(tempPath);
            CryptographicOperations.ZeroMemory(valueBytes);
            CryptographicOperations.ZeroMemory(protectedBytes);
        }
    }

    private string Unprotect(string fileName,string label)
    {
        if(!OperatingSystem.IsWindows())throw new PlatformNotSupportedException("DPAPI agent vault is only available on Windows.");
        var path=SafePath(fileName);
        if(!File.Exists(path)){ throw new KeyNotFoundException($"Secret '{label}' no encontrado en el vault.");}
        var plain=ProtectedData.Unprotect(File.ReadAllBytes(path),null,DataProtectionScope.LocalMachine);
        return Encoding.UTF8.GetString(plain);

    }
    /// <summary>
    /// Rejects any name that resolves outside the vault root, for example one containing "..". The
    /// separator check stops a sibling directory such as "vault2" from passing as "vault"; a root
    /// configured with a trailing separator is the same root.
    /// </summary>
    private string SafePath(string fileName){var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));var full=Path.GetFullPath(Path.Combine(root,fileName));if(full!=root&&!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.Ordinal))throw new UnauthorizedAccessException("Secret reference escapes the vault directory.");return full;}
}

public sealed class FileMasterKeyProtector : IMasterKeyProtector
{
    public string ProtectionLevel=>"File";
    /// <summary>
    /// This level stores the master key unchanged, so its secrecy rests only on file permissions.
    /// </summary>
    public byte[] Protect(ReadOnlySpan<byte> masterKey)=>masterKey.ToArray();

    public byte[] Unprotect(ReadOnlySpan<byte> blob)=>blob.ToArray();
}

public sealed class DpapiMasterKeyProtector(byte[]? entropy=null):IMasterKeyProtector
{
    public string ProtectionLevel=>"Os";
    /// <summary>
    /// Changing this entropy makes every blob already sealed with the default unreadable.
    /// </summary>
    private static readonly byte[]DefaultEntropy="CLM Platform · Orbit vault · master key v2"u8.ToArray();
    private readonly byte[] entropy=entropy??DefaultEntropy;

    public byte[] Protect(ReadOnlySpan<byte> masterKey)
    {
        RequireWindows();
        return ProtectedData.Protect(masterKey.ToArray(),entropy,DataProtectionScope.LocalMachine);
    }

    public byte[] Unprotect(ReadOnlySpan<byte> blob)
    {
        RequireWindows();
        return ProtectedData.Unprotect(blob.ToArray(),entropy,DataProtectionScope.LocalMachine);
    }

    private static void RequireWindows()
    {
        if(!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("El protector DPAPI sólo existe en Windows.");
    }
}
