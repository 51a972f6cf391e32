namespace ControlPlane.Core.Contracts;

/// <summary>
/// Evidencia de la comprobación de configuración del destino: si se ejecutó,
/// si pasó y, cuando falla, el detalle. Solo en estado Passed el destino se
/// provisiona o se revierte; NotRun/Failed → no provee ni revierte (fail-closed).
/// </summary>
public sealed record TargetConfigurationCheck(bool Ran, bool Ok, string? Detail)
{
    /// <summary>
    /// La comprobación no se ejecutó: el destino no se provee ni se revierte
    /// (fail-closed, el comportamiento de todo destino existente). Activarla
    /// es un cambio consciente.
    /// </summary>
    public static readonly TargetConfigurationCheck NotRun = new(false, false, Detail: null);

    /// <summary>
    /// El destino erguido pasó la comprobación escalar: el ÚNICO estado en el
    /// que el destino se provisiona o se revierte.
    /// </summary>
    public static readonly TargetConfigurationCheck Passed = new(true, true, Detail: null);

    /// <summary>
    /// Ran is true and Ok is false, so a failure is kept distinct from NotRun. It carries the
    /// detail for diagnosis and never allows provisioning or rollback, because only Passed allows
    /// them.
    /// </summary>
    public static TargetConfigurationCheck Failed(string detail) => new(true, false, detail);
}
