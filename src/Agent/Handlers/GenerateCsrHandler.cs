using System.Security.Cryptography;
using System.Text.Json;
using Agent.Crypto;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;

namespace Agent.Handlers;

/// <summary>
/// Generates a key pair and its CSR. The private key goes into the vault and never leaves the
/// agent; the result carries the CSR and the vault reference a later deploy leases the key by.
/// </summary>
public sealed class GenerateCsrHandler
{
    private readonly ISecretStore vault;

    public GenerateCsrHandler(ISecretStore vault) => this.vault = vault;

    public async Task<AgentCommandResult> HandleAsync(GenerateCsrCommand cmd, CancellationToken ct)
    {
        // The first name becomes the subject, so at least one is required.
        if (cmd.DnsNames is not { Count: > 0 })
            return AgentCommandResult.Fail("La CSR necesita al menos un nombre DNS.");
        (byte[] CsrDer, string PrivateKeyPem) csr;
        try
        {
            csr = KeyMaterialService.GenerateCsr(cmd.DnsNames, cmd.KeyAlgorithm);
        }
        catch (ArgumentException ex)
        {
            return AgentCommandResult.Fail(ex.Message);
        }
        var keyRef = await vault.StoreAsync("csr-key:" + cmd.DnsNames[0], csr.PrivateKeyPem, ct);
        return AgentCommandResult.Ok(
            new AgentStepResult("GenerateCsr", true, cmd.KeyAlgorithm),
            new AgentStepResult("StoreKey", true)) with
        {
            PayloadJson = JsonSerializer.Serialize(new
            {
                csrPem = new string(PemEncoding.Write("CERTIFICATE REQUEST", csr.CsrDer)),
                privateKeyLocationRef = keyRef,
            }),
        };
    }
}
