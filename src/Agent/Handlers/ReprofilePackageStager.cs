/*
 * StageAsync fetches the package bytes and verifies them before anything touches disk. Only then
 * does it write the archive, its detached signature and a plan file into a slot named after the
 * profile and version under the staging root. It returns a StagedPackage that points at the
 * written archive.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Descarga el paquete vía <see cref="IReprofilePackageSource"/>, lo verifica con
/// <see cref="AgentPackageVerifier"/> y lo deja bajo staging junto con un <c>reprofile.plan.json</c>
/// descriptivo (qué perfil/versión+firma quedó listo).
/// </summary>
public sealed class ReprofilePackageStager
{
    private readonly IReprofilePackageSource source;
    private readonly ReprofileStagingOptions options;

    public ReprofilePackageStager(IReprofilePackageSource source, ReprofileStagingOptions options)
    {
        this.source = source;
        this.options = options;
    }

    public async Task<StagedPackage> StageAsync(ReprofilePackageDescriptor descriptor, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        var bytes = await source.FetchAsync(descriptor, ct);
        AgentPackageVerifier.Verify(bytes, descriptor);

        // Any character other than ASCII letters, digits, "-", "." and "_" becomes "_". For
        // example, profile "web/api" with version "2.1" gives the slot "web_api-2.1".
        var slot = SanitizeSlot(descriptor.PluginProfile + "-" + descriptor.Version);
        var stagingDir = Path.Combine(options.StagingRoot, slot);
        // An existing slot for the same profile and version is deleted recursively first, so
        // re-staging replaces the earlier files instead of mixing with them.
        if (Directory.Exists(stagingDir))
            Directory.Delete(stagingDir, recursive: true);
        Directory.CreateDirectory(stagingDir);

        // Only the file-name part of ArchiveName is kept, so "pkgs/app.zip" becomes "app.zip". A
        // blank name, "." or ".." throws PACKAGE_ARCHIVE_NAME_INVALID.
        var archiveName = SafeArchiveName(descriptor.ArchiveName);
        var archivePath = Path.Combine(stagingDir, archiveName);
        await File.WriteAllBytesAsync(archivePath, bytes.Archive, ct);
        await File.WriteAllBytesAsync(archivePath + ".p7s", bytes.Signature, ct);

        // The plan records the descriptor fields next to stagedAtUtc, which comes from
        // DateTimeOffset.UtcNow rather than from the handler's injectable clock.
        var plan = JsonSerializer.Serialize(new
        {
            schemaVersion = 1,
            runtime = descriptor.Runtime,
            pluginProfile = descriptor.PluginProfile,
            version = descriptor.Version,
            sha256 = descriptor.Sha256,
            archiveName,
            signingKeyId = descriptor.SigningKeyId,
            signingCertificateSha256 = descriptor.SigningCertificateSha256,
            stagedAtUtc = DateTimeOffset.UtcNow,
        });
        await File.WriteAllTextAsync(Path.Combine(stagingDir, "reprofile.plan.json"), plan, ct);

        return new StagedPackage(archivePath, descriptor.PluginProfile, descriptor.Version);
    }

    private static string SanitizeSlot(string value)
    {
        var safe = new string(value.Select(c =>
            char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_' ? c : '_').ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "reprofile" : safe;
    }

    private static string SafeArchiveName(string archiveName)
    {
        var fileName = Path.GetFileName(archiveName);
        if (string.IsNullOrWhiteSpace(fileName) || fileName is "." or "..")
            throw new PackageVerificationException("PACKAGE_ARCHIVE_NAME_INVALID");
        return fileName;
    }
}
