namespace ControlPlane.Core.Entities;

public sealed class AuditEntry
{
    public string Action { get; init; } = "";
    public string EntityType { get; init; } = "";
    public string? EntityId { get; init; }
    public string? Details { get; init; }

    // Identidad del evento. TenantId puede ser null para eventos a nivel plataforma.
    public long? TenantId { get; init; }
    /// <summary>
    /// Both actor ids are optional, so an entry may have a user, an agent, or neither.
    /// </summary>
    public long? ActorUserId { get; init; }
    public long? ActorAgentId { get; init; }
    public Guid? EntityPublicId { get; init; }
    public string? IpAddress { get; init; }
}
