using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR.Client;

namespace Agent.Handlers;

/// <summary>
/// Reports activation outcomes over the episode's hub connection; the hub answers whether it
/// recorded the report.
/// </summary>
public sealed class HubReprofileActivationSink : IReprofileActivationSink
{
    private readonly HubConnection connection;

    public HubReprofileActivationSink(HubConnection connection) => this.connection = connection;

    public Task<bool> ReportAsync(AgentReprofileActivationReport report, CancellationToken ct)
        => connection.InvokeAsync<bool>("ReportReprofileActivation", report, ct);
}
