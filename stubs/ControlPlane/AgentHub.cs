// Stands in for the control plane's SignalR hub at /agents (not in this repository): the methods clm-agent
// invokes, each authenticated by the client certificate the agent presents on the connection.
using System.Security.Cryptography.X509Certificates;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR;

namespace ControlPlane.StandIn;

/// <summary>
/// Every agent connection carries its identity certificate (even enrollment, which binds it), so a
/// connection without one is aborted. The server calls the agent's ExecuteSignedCommand and TunnelShutdown.
/// </summary>
public sealed class AgentHub(StandInControlPlane plane) : Hub
{
    public override Task OnConnectedAsync()
    {
        if (Certificate() is null) Context.Abort();
        return Task.CompletedTask;
    }

    public override Task OnDisconnectedAsync(Exception? exception)
    {
        foreach (var agent in plane.Agents.Where(a => a.ConnectionId == Context.ConnectionId))
            lock (agent) agent.ConnectionId = null;
        return Task.CompletedTask;
    }

    public AgentEnrollmentReceipt EnrollWithRelay(string token, string name)
        => Guard(() => plane.Enroll(token, name, Certificate() ?? throw new StandInException("AGENT_CERTIFICATE_REQUIRED")));

    /// <summary>Answers the id the presented certificate is enrolled as; the agent compares it.</summary>
    public Guid HealthWithTransport(AgentTransportDescriptor transport) => Guard(() =>
        AgentTransportDescriptorPolicy.IsValid(transport)
            ? Caller().AgentPublicId
            : throw new StandInException("AGENT_TRANSPORT_INVALID"));

    public AgentRegistrationReceipt? RegisterWithHostProfile(string agentId, AgentCredentialKeyDescriptor key,
        AgentTransportDescriptor transport, string commandProtocol, AgentMessageSigningKeyDescriptor resultSigningKey,
        string? offlineProtocol, AgentHostProfileDescriptor profile)
        => Guard(() => plane.Register(Caller(), Context.ConnectionId, agentId, key, transport, commandProtocol,
            resultSigningKey, offlineProtocol, profile));

    public AgentQueuedCommandBatch PullQueuedCommands(int maximum) => Guard(() => plane.Pull(Caller(), maximum));

    public AgentQueuedResultReceipt SubmitQueuedCommandResult(AgentQueuedResultSubmission submission)
        => Guard(() => plane.Submit(Caller(), submission));

    /// <summary>Records a known outcome and says so; an unknown outcome is not recorded.</summary>
    public bool ReportReprofileActivation(AgentReprofileActivationReport report) => Guard(() =>
    {
        var agent = Caller();
        if (!AgentReprofileActivationOutcomes.IsKnown(report.Outcome)) return false;
        lock (agent) agent.ActivationReports.Add(report);
        return true;
    });

    private X509Certificate2? Certificate() => Context.GetHttpContext()?.Connection.ClientCertificate;

    private AgentRecord Caller() => (Certificate() is { } certificate ? plane.Identify(certificate) : null)
        ?? throw new StandInException("AGENT_NOT_ENROLLED");

    /// <summary>Only a HubException's message reaches the client, so refusals travel as one.</summary>
    private static T Guard<T>(Func<T> call)
    {
        try { return call(); }
        catch (StandInException ex) { throw new HubException(ex.Message); }
    }
}
