using Agent;
using Agent.Crypto;
using Agent.Diagnostics;
using Agent.Discovery;
using Agent.Enrollment;
using Agent.Challenges;
using Agent.Handlers;
using Agent.Hypervisors;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Contracts;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Logging;

// Setting the encoding can throw IOException when no console is attached, for example as a
// service. Startup goes on with the default encoding.
try
{
    Console.OutputEncoding = System.Text.Encoding.UTF8;
}
catch (IOException)
{
}

if (args != null && args.Length == 1 && args[0] == "--describe-package")
{
    Console.WriteLine(AgentPluginCatalog.Describe());
    return;
}

// Command-line verbs run and exit before any host or configuration is built.
// A refused verb (a missing confirmation, a wrong token, a custodian this host lacks) says why
// and exits with 1, without a stack trace.
try
{
    if (await AgentCommandLine.TryRunAsync(args, CancellationToken.None))
    {
        return;
    }
}
catch (Exception ex) when (ex is not OperationCanceledException)
{
    Console.Error.WriteLine(ex.Message);
    Environment.ExitCode = 1;
    return;
}

// Como servicio de Windows corremos con cwd = System32, así que la ruta relativa
// "data/..." del runtime-config se resolvía a System32\data\... y el agent fallaba
// al arrancar, oculto tras el crash-loop del servicio. La ruta del runtime se
// resuelve fijo a la carpeta del agent, nunca relativa al cwd.
var hostCommandOptions = AgentHostCommandOptions.Parse(args);
var runtimeConfigPath = hostCommandOptions.RuntimeConfigurationPath;
var trial = new TransportTrial(runtimeConfigPath);
// This must run before AddJsonFile reads the file below. On BackupUnusable startup still
// continues, and reading the configuration is expected to fail.
switch (trial.RestoreLastKnownGoodIfUnreadable())
{
    case RuntimeConfigurationRecovery.Restored:
        Console.Error.WriteLine(
            $"El {runtimeConfigPath} no se podía leer: se restauró el último estado bueno.");
        break;
    case RuntimeConfigurationRecovery.BackupUnusable:
        Console.Error.WriteLine(
            $"Ni el {runtimeConfigPath} ni su respaldo .previous se pueden leer: el respaldo se " +
            "conserva sin tocar y el arranque va a fallar.");
        break;
}

// The host gets empty Args, so command-line switches never become configuration keys. Host options
// are parsed separately above.
var app = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = System.Array.Empty<string>(),
    ContentRootPath = AppContext.BaseDirectory
});
// optional: true lets a missing file fall back to default AgentOptions. Reload is off because the
// options are read only once, just below.
app.Configuration.AddJsonFile(runtimeConfigPath, optional: true, reloadOnChange: false);
// Como servicio de Windows habla con el Service Control Manager; como daemon de
// systemd avisa "ready" al arrancar. Fuera de ambos casos no hace nada.
app.Services.AddWindowsService(options => options.ServiceName = "CLMAgent");
app.Services.AddSystemd();

var agentOptions = app.Configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
// Atrapa la configuración inválida antes de que nada (vault, transporte, crypto) la consuma.
AgentOptionsValidator.Validate(agentOptions);
// Bajo systemd la consola ya la recoge journalctl; en los demás casos se lleva un
// registro en archivo al lado del state.
if (!SystemdHelpers.IsSystemdService())
{
    app.Logging.AddAgentFileLog(AgentFileLogOptions.BesideState(agentOptions.VaultDirectory));
}
app.Services.AddSingleton<AgentOptions>(agentOptions);
// El store es LAZY: la factory se resuelve a la primera necesidad del secreto,
// NO en el arranque del host.
app.Services.AddSingleton<ISecretStore>(_ => AgentSecretStoreFactory.Create(agentOptions.VaultDirectory));
app.Services.AddSingleton<SecretLeaseBroker>();
app.Services.AddSingleton<AgentIdentityStore>();
app.Services.AddSingleton<AgentCredentialKeyStore>();
app.Services.AddSingleton<AgentRuntimeSecurityContext>();
app.Services.AddSingleton<AgentCredentialEnvelopeProcessor>();
// Se registran los plugins seleccionados que trae este ejecutable.
AgentPluginRegistration.AddSelectedAgentPlugins(app.Services);
// Los handlers sin plugin (generate-csr, deploy_cert, store_target_connection) siguen fijos.
app.Services.AddSingleton<GenerateCsrHandler>();
app.Services.AddSingleton<IServedEndpointObserver, TlsServedEndpointObserver>();
app.Services.AddSingleton<DeployCertificateHandler>();
app.Services.AddSingleton<StoreTargetConnectionHandler>();
app.Services.AddSingleton<IEndpointScanner, TlsEndpointScanner>();
app.Services.AddSingleton<ScanEndpointsHandler>();
app.Services.AddSingleton<TestTargetConnectionHandler>();
app.Services.AddSingleton<EnumerateTargetEndpointsHandler>();
app.Services.AddSingleton<DiscoverTargetHandler>();
// Mapeo de VMs por hypervisor: un cliente por proveedor.
app.Services.AddSingleton<IHypervisorClient, VmwareVsphereClient>();
app.Services.AddSingleton<IHypervisorClient, HyperVClient>();
app.Services.AddSingleton<IHypervisorClient, CitrixXenClient>();
app.Services.AddSingleton<EnumerateVmsHandler>();
app.Services.AddSingleton<IHttpChallengeWriter, HttpChallengeWriter>();
app.Services.AddSingleton<PublishHttpChallengeHandler>();
// Reprofilamiento del plano de control/runtime de ESTE agent.
app.Services.AddSingleton<IReprofilePackageSource>(_ => new HttpReprofilePackageSource(new HttpClient()));
// Staging sits beside the vault folder. For example, a vault at /opt/agent/data/vault stages in
// /opt/agent/data/reprofile-staging. If the vault path has no parent, such as a root, it falls
// back to the agent folder.
app.Services.AddSingleton(_ => new ReprofileStagingOptions(Path.Combine(
    Path.GetDirectoryName(Path.GetFullPath(agentOptions.VaultDirectory)) ?? AppContext.BaseDirectory,
    "reprofile-staging")));
app.Services.AddSingleton<ReprofilePackageStager>();
app.Services.AddSingleton(ReprofileActivationOptions.Default);
app.Services.AddSingleton<ReprofileActivationLauncher>();
app.Services.AddSingleton<ReprofileActivator>();
app.Services.AddSingleton<ReprofileActivationPump>();
app.Services.AddSingleton<ReprofilePackageHandler>();
app.Services.AddSingleton(new AgentRuntimeConfigurationLocation(runtimeConfigPath));
app.Services.AddSingleton<AgentEpisodeEndSignal>();
// Only the Request delegate is handed over, so the handler can end the episode without holding the
// signal itself.
app.Services.AddSingleton<SetTransportHandler>(sp => new SetTransportHandler(
    sp.GetRequiredService<AgentOptions>(),
    sp.GetRequiredService<AgentRuntimeConfigurationLocation>(),
    sp.GetRequiredService<AgentEpisodeEndSignal>().Request,
    sp.GetRequiredService<ILogger<SetTransportHandler>>()));
app.Services.AddSingleton<IAgentCommandHandler, CommandDispatcher>();
app.Services.AddHostedService<AgentWorker>();

app.Build().Run();
