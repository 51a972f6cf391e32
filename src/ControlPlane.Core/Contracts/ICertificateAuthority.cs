/*
 * Defines the contract for a certificate authority adapter. An order is created for a list of DNS
 * names, and a dns-01 or http-01 challenge is fetched per name. The adapter is told when a
 * challenge is deployed, the order is polled, and it is then finalized with a DER-encoded CSR.
 * Revocation takes the certificate as PEM.
 */
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Contracts;

public interface ICertificateAuthority
{
    string Key { get; }
    Task<CaOrder> CreateOrderAsync(IReadOnlyList<string> dnsNames, CancellationToken ct);
    Task<DcvChallenge> GetDns01ChallengeAsync(CaOrder order, string dnsName, CancellationToken ct);
    Task<Http01Challenge> GetHttp01ChallengeAsync(CaOrder order, string dnsName, CancellationToken ct);
    /// Dispara la validación ACME del dominio tras desplegar el challenge.
    Task NotifyChallengeReadyAsync(CaOrder order, string dnsName, CancellationToken ct, string challengeType = "dns-01");
    Task<CaOrderStatus> PollAsync(CaOrder order, CancellationToken ct);
    Task<IssuedCertificate> FinalizeAsync(CaOrder order, byte[] csrDer, CancellationToken ct);
    Task RevokeAsync(string certificatePem, CancellationToken ct);
    /// <summary>
    /// The default body returns null, so an implementer that does not override it reports no
    /// validation problem for any name.
    /// </summary>
    Task<CaValidationProblem?> GetValidationProblemAsync(CaOrder order, string dnsName, CancellationToken ct)
        => Task.FromResult<CaValidationProblem?>(null);
}
