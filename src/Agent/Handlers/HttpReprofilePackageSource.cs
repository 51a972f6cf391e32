using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Downloads the archive from <see cref="ReprofilePackageDescriptor.PackageUrl"/> and its signature
/// from the same URL plus ".p7s". Trust comes from <see cref="AgentPackageVerifier"/>, not the transport.
/// </summary>
public sealed class HttpReprofilePackageSource : IReprofilePackageSource
{
    private readonly HttpClient http;

    public HttpReprofilePackageSource(HttpClient http) => this.http = http;

    public async Task<ReprofilePackageBytes> FetchAsync(ReprofilePackageDescriptor descriptor, CancellationToken ct)
    {
        var archive = await http.GetByteArrayAsync(descriptor.PackageUrl, ct);
        var signature = await http.GetByteArrayAsync(descriptor.PackageUrl + ".p7s", ct);
        return new ReprofilePackageBytes(archive, signature);
    }
}
