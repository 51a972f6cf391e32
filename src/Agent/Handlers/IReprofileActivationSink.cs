using ControlPlane.Core.Security;

namespace Agent.Handlers;

/// <summary>Where activation outcomes are reported; false means the report was not recorded and stays pending.</summary>
public interface IReprofileActivationSink
{
    Task<bool> ReportAsync(AgentReprofileActivationReport report, CancellationToken ct);
}
