namespace ControlPlane.Core.Security;

/// <summary>
/// Descriptor de transporte de un despliegue de agente (v3.5.0 O-6, piloto;
/// RFC-0002 §1.1 D2).
///
/// Aislado: el agente NO conoce el descriptor --sólo traslada el paquete--
/// y ningún código de ruta está cableado. Los valores son de PROCESO
/// (despliegue), nunca de por-ruta: una exposición de gestión pública usa
/// <c>OrbitRelay</c> a nivel de proceso en vuelo baja (RFC-0002 §Ciclo de
/// vida). En la condena próxima subirá al contrato de claim del bundle del
/// agente. Consume A-8/A-9/M1, ya aprobados (RFC-0002 APROBADA) y presentes.
/// </summary>
public sealed record AgentTransportDescriptor(string Mode)
{
    /// <summary>
    /// AgentTransportDescriptorPolicy compares these Mode strings ordinally. Renaming one changes
    /// which descriptors it accepts.
    /// </summary>
    public static AgentTransportDescriptor DirectMtls { get; } =
        new("DirectMtls");
    public static AgentTransportDescriptor OrbitRelay { get; } =
        new("OrbitRelay");
}
