namespace Agent.Installers.FileReload;

/// <summary>Un vhost cubierto por el certificado y sus directivas TLS actuales.</summary>
public sealed record VhostRewrite(ApacheVirtualHost Vhost, VhostTlsDirectives Current);

/// <summary>Qué hay que reapuntar de los vhosts cubiertos, o por qué no corresponde hacerlo.</summary>
public sealed record VhostRewritePlan(
    IReadOnlyList<VhostRewrite> ToRewrite,
    IReadOnlyList<ApacheVirtualHost> SkippedMoreSpecific,
    IReadOnlyList<string> CoveredNamesWithoutTls,
    string? RefusalReason);
