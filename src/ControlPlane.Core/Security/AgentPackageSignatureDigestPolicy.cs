namespace ControlPlane.Core.Security;

/// <summary>OIDs de algoritmo de digest aceptados para la firma del paquete.
/// SHA-256/384/512 son fuertes; MD5 y SHA-1 son rechazados deliberadamente:
/// nunca relajar este conjunto en la cadena de firma.</summary>
public static class AgentPackageSignatureDigestPolicy
{
    public const string Sha256Oid = "2.16.840.1.101.3.4.2.1";
    public const string Sha384Oid = "2.16.840.1.101.3.4.2.2";
    public const string Sha512Oid = "2.16.840.1.101.3.4.2.3";

    public static IReadOnlyList<string> AcceptedOids { get; } =
        [Sha256Oid, Sha384Oid, Sha512Oid];

    /// <summary>
    /// The comparison is ordinal, so OIDs must match exactly. Null, whitespace and anything outside
    /// the three SHA-2 OIDs, including MD5 and SHA-1, are refused.
    /// </summary>
    public static bool IsAccepted(string? digestOid) =>
        !string.IsNullOrWhiteSpace(digestOid)
        && AcceptedOids.Contains(digestOid, StringComparer.Ordinal);
}
