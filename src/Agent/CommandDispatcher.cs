/*
 * Routes each agent command to the handler for its concrete type. The handlers come in through the
 * primary constructor and are the class's only state. HandleAsync matches the command's type and
 * passes it on with the same cancellation token, returning that handler's task unchanged. A
 * command of any other type does not throw; it gets a failed result instead.
 */
using System.Threading;
using System.Threading.Tasks;
using Agent.Challenges;
using Agent.Handlers;
using Agent.Installers;
using Agent.Installers.Generic;
using Agent.Installers.F5;
using Agent.Installers.NetScaler;
using Agent.Installers.Iis;
using Agent.Installers.SqlServer;
using Agent.Installers.Exchange;
using Agent.Installers.Cisco;
using Agent.Installers.Tomcat;
using Agent.Installers.AwsAcm;
using Agent.Installers.DigitalOcean;
using Agent.Installers.Kubernetes;
using Agent.Installers.PaloAlto;
using Agent.Installers.Oracle;
using Agent.Installers.FileReload;
using ControlPlane.Core.Commands;
using Agent.Security;
using ControlPlane.Core.Contracts;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// Despachador de comandos del agente: enruta cada comando al handler que recibe sus
/// dependencias vía constructor. Para añadir un handler, amplía el constructor y
/// úsalo en el enrutado.
/// </summary>
public sealed class CommandDispatcher(
    GenerateCsrHandler csr,
    DeployCertificateHandler deploy,
    StoreTargetConnectionHandler store,
    ScanEndpointsHandler scan,
    TestTargetConnectionHandler test,
    ReprofilePackageHandler reprofile,
    EnumerateVmsHandler enumerateVms,
    PublishHttpChallengeHandler publishHttpChallenge,
    SetTransportHandler setTransport,
    EnumerateTargetEndpointsHandler enumerateEndpoints,
    DiscoverTargetHandler discoverTarget) : IAgentCommandHandler
{
    /// <summary>
    /// The switch tries its arms from top to bottom, so a command that fits more than one pattern
    /// goes to the first one. The final arm builds a completed failed result from the runtime type
    /// name: an unrouted command of a class named PingCommand yields "Unknown command PingCommand".
    /// </summary>
    public Task<AgentCommandResult> HandleAsync(AgentCommand command, CancellationToken ct) => command switch
    {
        GenerateCsrCommand c => csr.HandleAsync(c, ct),
        DeployCertificateCommand c => deploy.HandleAsync(c, ct),
        StoreTargetConnectionCommand c => store.HandleAsync(c, ct),
        ScanEndpointsCommand c => scan.HandleAsync(c, ct),
        TestTargetConnectionCommand c => test.HandleAsync(c, ct),
        ReprofilePackageCommand c => reprofile.HandleAsync(c, ct),
        EnumerateVmsCommand c => enumerateVms.HandleAsync(c, ct),
        PublishHttpChallengeCommand c => publishHttpChallenge.HandleAsync(c, ct),
        SetTransportCommand c => setTransport.HandleAsync(c, ct),
        EnumerateTargetEndpointsCommand c => enumerateEndpoints.HandleAsync(c, ct),
        DiscoverTargetCommand c => discoverTarget.HandleAsync(c, ct),
        _ => System.Threading.Tasks.Task.FromResult(AgentCommandResult.Fail(
                "Unknown command " + command.GetType().Name)),
    };
}
