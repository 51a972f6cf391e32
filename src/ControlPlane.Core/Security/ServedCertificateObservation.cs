namespace ControlPlane.Core.Security;
using System;

/// <summary>
/// Hecho FÍSICO devuelto por ServedCertificateProbe.ObserveAsync: la huella
/// del certificado realmente SERVIDO, la IP remota observada y la hora UTC
/// de la observación. No es un veredicto de despliegue.
/// </summary>
public sealed record ServedCertificateObservation(
    string? Sha256Thumbprint,
    string? ObservedRemoteAddress,
    DateTimeOffset ObservedAt);
