/*
 * Immutable records that carry certificate-authority data: an order with its DNS names, validation
 * challenges and problems, an issued certificate with chain and validity, DNS record handles and
 * certificate material.
 */
namespace ControlPlane.Core.Contracts.Models;

/// <summary>
/// Record equality compares DnsNames by list reference, not by the names in it.
/// </summary>
public sealed record CaOrder(string OrderRef, IReadOnlyList<string> DnsNames);
public sealed record DcvChallenge(string DnsName, string RecordName, string TxtValue, int TtlSeconds);
public sealed record Http01Challenge(string Token, string KeyAuthorization);
public sealed record CaValidationProblem(string ProblemType, string ProblemDetail);

public sealed record IssuedCertificate(
    string CertificatePem, string ChainPem, DateTimeOffset NotBefore,
    DateTimeOffset NotAfter, string SerialNumber, string Sha256Thumbprint);

public sealed record DnsRecordHandle(string Provider, string ZoneId, string RecordId, long? DnsProviderAccountId = null);
public sealed record CertificateMaterial(string CertificatePem, string ChainPem, string PrivateKeyLocationRef);
