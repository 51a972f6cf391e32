using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>Fetches a reprofile package and its detached CMS signature, unverified.</summary>
public interface IReprofilePackageSource
{
    Task<ReprofilePackageBytes> FetchAsync(ReprofilePackageDescriptor descriptor, CancellationToken ct);
}
