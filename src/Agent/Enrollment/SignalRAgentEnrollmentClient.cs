/*
 * Enrols the agent through a SignalR hub. It presents the agent's certificate as the client
 * certificate, starts the connection and invokes EnrollWithRelay with the token and agent name,
 * then returns the receipt the hub sends back. The connection is disposed when the method exits.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Agent.Transport;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR.Client;

namespace Agent.Enrollment;

public sealed class SignalRAgentEnrollmentClient : IAgentEnrollmentClient
{
    public async Task<AgentEnrollmentReceipt> EnrollAsync(
        Uri gatewayUrl,
        string token,
        string agentName,
        X509Certificate2 identity,
        bool trustDevServer,
        CancellationToken ct)
    {
        // La identidad se presenta como certificado de cliente; la confianza en el servidor de
        // desarrollo sólo se aplica si se pide expresamente.
        await using var connection = new HubConnectionBuilder()
            .WithUrl(gatewayUrl, options =>
            {
                options.ClientCertificates = new X509CertificateCollection { identity };
                DevServerCertificateTrust.ApplyTo(options, gatewayUrl, trustDevServer);
            })
            .Build();

        // The same token cancels both the start and the hub call.
        await connection.StartAsync(ct);
        return await connection.InvokeAsync<AgentEnrollmentReceipt>(
            "EnrollWithRelay",
            token,
            agentName,
            ct);
    }
}
