/*
 * A job row, optionally linked to a certificate and a target, with its status held as text.
 */
namespace ControlPlane.Core.Entities;

public sealed class Job
{
    public long Id { get; init; }
    public Guid PublicId { get; init; }
    public long? CertificateId { get; init; }
    public long? TargetId { get; init; }
    public string JobStatus { get; init; } = "";
    public DateTime CreatedAtUtc { get; init; }
}
