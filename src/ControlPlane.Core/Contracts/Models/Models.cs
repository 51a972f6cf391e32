using System;
using System.Collections.Generic;

namespace ControlPlane.Core.Contracts.Models;

/// <summary>Target endpoint for binding discovery: agent + target type + endpoint address.</summary>
public sealed record TargetBinding(string AgentId, string TargetType, string SiteName, string Hostname, int Port);

/// <summary>A target endpoint: IIS site + hostname + port.</summary>
public sealed record DeployEndpoint(string SiteName, string Hostname, int Port);

/// <summary>Certificate identity expected after deployment.</summary>
public sealed record ExpectedCertificate(string SerialNumber, string Sha256Thumbprint);

/// <summary>Result of post-apply SNI verification for a target.</summary>
public sealed record VerifyResult(bool Success, string? ServedThumbprint, string? Error);

/// <summary>Rollback reference captured during an apply operation.</summary>
public sealed record InstallBackup(string? BackupReference, string? PreviousThumbprint);

/// <summary>
/// Host and port of one endpoint to probe; unlike DeployEndpoint it carries no site name.
/// </summary>
public sealed record ScanTarget(string Host, int Port);
/// <summary>
/// Error and every certificate field are nullable so one record can describe a failed probe as well
/// as a reachable one; SubjectAltNames is declared non-nullable.
/// </summary>
public sealed record DiscoveredCertInfo(
    string Host,
    int Port,
    bool Reachable,
    string? Error,
    string? Subject,
    string? Issuer,
    IReadOnlyList<string> SubjectAltNames,
    string? SerialNumber,
    string? Sha256Thumbprint,
    DateTimeOffset? NotBefore,
    DateTimeOffset? NotAfter);
