namespace ControlPlane.Core.Security;

/// <summary>
/// Descriptor de transporte de un despliegue de agente (piloto).
///
/// Aislado: el agente NO conoce el descriptor --sólo traslada el paquete--
/// y ningún código de ruta está cableado. Los valores son de PROCESO
/// (despliegue), nunca de por-ruta: una exposición de gestión pública usa
/// <c>OrbitRelay</c> a nivel de proceso en vuelo baja. En la condena próxima
/// subirá al contrato de claim del bundle del agente.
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
