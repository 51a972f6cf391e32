namespace ControlPlane.Core.Security;

/// <summary>
/// Política net-new del descriptor de transporte (piloto).
///
/// NO existe validador de este contrato en ninguna capa: esta es la NUEVA
/// creación. Política pura, sin I/O, aislada: el
/// guardrail de postura pública (condena próxima) la invocará cuando el
/// descriptor se incorpore al contrato verificado; aquí no se cablea nada
/// en ninguna ruta.
/// </summary>
public static class AgentTransportDescriptorPolicy
{
    /// <summary>Válido sólo si el Mode es uno de los admitidos (DirectMtls,
    /// OrbitRelay). Cualquier otro valor --incluido null, vacío, o un Mode
    /// desconocido como "Sneakernet"-- falla de forma cerrada (denegado).</summary>
    public static bool IsValid(AgentTransportDescriptor? descriptor) =>
        descriptor is not null
            && (string.Equals(
                    descriptor.Mode,
                    AgentTransportDescriptor.DirectMtls.Mode,
                    StringComparison.Ordinal)
                || string.Equals(
                    descriptor.Mode,
                    AgentTransportDescriptor.OrbitRelay.Mode,
                    StringComparison.Ordinal));
}
