/*
 * Builds the agent's installer set in a dependency-injection container. Each target type gets its
 * client or ops helper, then a concrete installer singleton built by a factory with that helper
 * and a plugin-scoped vault, then forwarding registrations. The forwarding registrations expose
 * that one instance as ITargetInstaller and, for most types, IConnectionTester. Consumers that
 * resolve IEnumerable of these interfaces get every entry in registration order. The three
 * FileReload installers have no concrete-type registration, so their testers are found by
 * searching the installer list.
 */
using Microsoft.Extensions.DependencyInjection;

using ControlPlane.Core.Contracts;

using Agent.Installers.Iis;
using Agent.Installers.F5;
using Agent.Installers.FileReload;
using Agent.Installers.Generic;
using Agent.Installers.NetScaler;
using Agent.Installers.Cisco;
using Agent.Installers.Tomcat;
using Agent.Installers.SqlServer;
using Agent.Installers.Exchange;
using Agent.Installers.AwsAcm;
using Agent.Installers.DigitalOcean;
using Agent.Installers.Kubernetes;
using Agent.Installers.PaloAlto;
using Agent.Installers.Oracle;
using Agent.Security;
using Agent.Remote;

namespace Agent;

/// <summary>
/// Extension methods that register the agent's plugin installers into IServiceCollection.
/// </summary>
public static class AgentPluginRegistration
{
    /// <summary>
    /// Register every target installer + connection tester. Each installer is
    /// added as a singleton; both interfaces (ITargetInstaller + IConnectionTester)
    /// resolve to the same instance for the installer.
    /// </summary>
    public static IServiceCollection AddSelectedAgentPlugins(this IServiceCollection services)
    {
        // Cross-host invocation factory for installers that target remote hosts.
        services.AddSingleton<IRemoteExecutorFactory, SshRemoteExecutorFactory>();

        // IIS.
        services.AddSingleton<IIisBindingEnumerator, IisSiteManager>();
        // The factory runs on first resolution, so the vault lease is requested then, not while
        // this method runs.
        services.AddSingleton<IisTargetInstaller>(sp =>
            new IisTargetInstaller(sp.GetRequiredService<IIisBindingEnumerator>(), Vault(sp, "iis")));
        // Forwarding to the concrete registration keeps one instance per provider. A plain
        // AddSingleton<ITargetInstaller, IisTargetInstaller>() would build a second, separate
        // instance for each interface.
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<IisTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<IisTargetInstaller>());
        // IIS is the only installer also exposed as ITargetEndpointEnumerator here.
        services.AddSingleton<ITargetEndpointEnumerator>(sp => sp.GetRequiredService<IisTargetInstaller>());

        // F5 BIG-IP.
        services.AddSingleton<IF5IControlClient, F5IControlClient>();
        services.AddSingleton<F5TargetInstaller>(sp =>
            new F5TargetInstaller(sp.GetRequiredService<IF5IControlClient>(), Vault(sp, "f5")));
        // GetServices<ITargetInstaller>() yields entries in registration order: IIS first, then
        // F5, then the rest below. GetRequiredService<ITargetInstaller>() returns only the last
        // one registered.
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<F5TargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<F5TargetInstaller>());

        // FileReload (Apache / Nginx / HAProxy).
        services.AddSingleton<IFileReloadOpsFactory, FileReloadOpsFactory>();
        // The three FileReload installers share one ops factory and the "filereload" vault id.
        // They differ only by the name passed first.
        services.AddSingleton<ITargetInstaller>(sp =>
            new FileReloadTargetInstaller("Apache", sp.GetRequiredService<IFileReloadOpsFactory>(), Vault(sp, "filereload")));
        services.AddSingleton<ITargetInstaller>(sp =>
            new FileReloadTargetInstaller("Nginx", sp.GetRequiredService<IFileReloadOpsFactory>(), Vault(sp, "filereload")));
        services.AddSingleton<ITargetInstaller>(sp =>
            new FileReloadTargetInstaller("HAProxy", sp.GetRequiredService<IFileReloadOpsFactory>(), Vault(sp, "filereload")));

        // These testers find their installer by TargetType, so each installer must report a
        // TargetType that matches its name. Single throws if no installer matches, or if several
        // do. The cast throws if the match does not implement IConnectionTester.
        services.AddSingleton<IConnectionTester>(sp => (IConnectionTester)sp.GetServices<ITargetInstaller>().Single(i => i.TargetType == "Apache"));
        services.AddSingleton<IConnectionTester>(sp => (IConnectionTester)sp.GetServices<ITargetInstaller>().Single(i => i.TargetType == "Nginx"));
        // Resolving any of these testers enumerates, and so builds, every registered
        // ITargetInstaller singleton.
        services.AddSingleton<IConnectionTester>(sp => (IConnectionTester)sp.GetServices<ITargetInstaller>().Single(i => i.TargetType == "HAProxy"));

        // Auto-discovery for Apache / Nginx; HAProxy has no discoverer.
        services.AddSingleton<ITargetDiscoverer>(sp =>
            new ApacheTargetDiscoverer(sp.GetRequiredService<IFileReloadOpsFactory>(), Vault(sp, "filereload")));
        // Discoverers are built directly rather than forwarded, so each is a separate object from
        // the FileReload installers.
        services.AddSingleton<ITargetDiscoverer>(sp =>
            new NginxTargetDiscoverer(sp.GetRequiredService<IFileReloadOpsFactory>(), Vault(sp, "filereload")));

        // Generic script.
        services.AddSingleton<IGenericScriptOps, GenericScriptOps>();
        services.AddSingleton<GenericScriptTargetInstaller>(sp =>
            new GenericScriptTargetInstaller(sp.GetRequiredService<IGenericScriptOps>(), Vault(sp, "generic")));
        // The same forwarding pattern as IIS: both interface entries resolve to the
        // GenericScriptTargetInstaller singleton.
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<GenericScriptTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<GenericScriptTargetInstaller>());

        // NetScaler / Citrix ADC.
        services.AddSingleton<INetScalerNitroClient, NetScalerNitroClient>();
        // The installer gets its Nitro client from the container and the "netscaler" vault.
        services.AddSingleton<NetScalerTargetInstaller>(sp =>
            new NetScalerTargetInstaller(sp.GetRequiredService<INetScalerNitroClient>(), Vault(sp, "netscaler")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<NetScalerTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<NetScalerTargetInstaller>());

        // Cisco ASA (SSH).
        services.AddSingleton<ICiscoSshClient, CiscoSshClient>();
        // ASA and IOS both use the "cisco" vault id, so For is called twice with the same id.
        services.AddSingleton<CiscoAsaTargetInstaller>(sp =>
            new CiscoAsaTargetInstaller(sp.GetRequiredService<ICiscoSshClient>(), Vault(sp, "cisco")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<CiscoAsaTargetInstaller>());

        // Cisco IOS (NETCONF).
        services.AddSingleton<ICiscoIosNetconfClient, CiscoIosNetconfClient>();
        services.AddSingleton<CiscoIosTargetInstaller>(sp =>
            new CiscoIosTargetInstaller(sp.GetRequiredService<ICiscoIosNetconfClient>(), Vault(sp, "cisco")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<CiscoIosTargetInstaller>());

        // The Cisco testers are registered after both Cisco installers. In IConnectionTester
        // order, ASA therefore comes before IOS, and both come after NetScaler.
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<CiscoAsaTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<CiscoIosTargetInstaller>());

        // Apache Tomcat keystore.
        services.AddSingleton<ITomcatKeystoreOps, TomcatKeystoreOps>();
        // Tomcat, SQL Server, Exchange, AWS ACM, DigitalOcean, Kubernetes, Palo Alto and Oracle
        // all repeat the pattern: helper, concrete singleton with its own vault id, then
        // forwarding entries.
        services.AddSingleton<TomcatTargetInstaller>(sp =>
            new TomcatTargetInstaller(sp.GetRequiredService<ITomcatKeystoreOps>(), Vault(sp, "tomcat")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<TomcatTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<TomcatTargetInstaller>());

        // Microsoft SQL Server.
        services.AddSingleton<ISqlServerCertOps, SqlServerCertOps>();
        // The vault id "sqlserver" is passed to SecretLeaseBroker.For.
        services.AddSingleton<SqlServerTargetInstaller>(sp =>
            new SqlServerTargetInstaller(sp.GetRequiredService<ISqlServerCertOps>(), Vault(sp, "sqlserver")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<SqlServerTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<SqlServerTargetInstaller>());

        // Microsoft Exchange.
        services.AddSingleton<IExchangePowerShellOps, ExchangePowerShellOps>();
        // The installer uses the Exchange PowerShell ops helper registered just above.
        services.AddSingleton<ExchangeTargetInstaller>(sp =>
            new ExchangeTargetInstaller(sp.GetRequiredService<IExchangePowerShellOps>(), Vault(sp, "exchange")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<ExchangeTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<ExchangeTargetInstaller>());

        // AWS ACM.
        services.AddSingleton<IAcmClient, AcmClient>();
        // The client is registered by type, so the container builds AcmClient through its own
        // constructor resolution.
        services.AddSingleton<AwsAcmTargetInstaller>(sp =>
            new AwsAcmTargetInstaller(sp.GetRequiredService<IAcmClient>(), Vault(sp, "awsacm")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<AwsAcmTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<AwsAcmTargetInstaller>());

        // DigitalOcean.
        services.AddSingleton<IDigitalOceanClient, DigitalOceanClient>();
        // The installer uses the DigitalOcean client and the "digitalocean" vault id.
        services.AddSingleton<DigitalOceanTargetInstaller>(sp =>
            new DigitalOceanTargetInstaller(sp.GetRequiredService<IDigitalOceanClient>(), Vault(sp, "digitalocean")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<DigitalOceanTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<DigitalOceanTargetInstaller>());

        // Kubernetes.
        services.AddSingleton<IKubernetesClient>(_ => new KubernetesClient(null));
        // The Kubernetes client above comes from an explicit factory instead of type registration,
        // so the container does not pick its constructor.
        services.AddSingleton<KubernetesTargetInstaller>(sp =>
            new KubernetesTargetInstaller(sp.GetRequiredService<IKubernetesClient>(), Vault(sp, "kubernetes")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<KubernetesTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<KubernetesTargetInstaller>());

        // Palo Alto PAN-OS.
        services.AddSingleton<IPanOsClient, PanOsClient>();
        // The installer uses the PAN-OS client and the "paloalto" vault id.
        services.AddSingleton<PaloAltoTargetInstaller>(sp =>
            new PaloAltoTargetInstaller(sp.GetRequiredService<IPanOsClient>(), Vault(sp, "paloalto")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<PaloAltoTargetInstaller>());
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<PaloAltoTargetInstaller>());

        // Oracle Wallet.
        services.AddSingleton<IOracleWalletOps, OracleWalletOps>();
        // Oracle Wallet is registered last, so it is the final entry in both enumerations. It is
        // also what a single GetRequiredService<ITargetInstaller>() or <IConnectionTester>()
        // returns.
        services.AddSingleton<OracleWalletTargetInstaller>(sp =>
            new OracleWalletTargetInstaller(sp.GetRequiredService<IOracleWalletOps>(), Vault(sp, "oracle")));
        services.AddSingleton<ITargetInstaller>(sp => sp.GetRequiredService<OracleWalletTargetInstaller>());
        // Seventeen IConnectionTester entries, one per installer, including the three FileReload
        // instances.
        services.AddSingleton<IConnectionTester>(sp => sp.GetRequiredService<OracleWalletTargetInstaller>());

        // Returning the same collection lets the caller chain further registrations.
        return services;
    }

    /// <summary>
    /// This helper resolves SecretLeaseBroker and asks it for the given plugin id.
    /// SecretLeaseBroker is not registered in this method, so the host must register it. Otherwise
    /// the first installer or discoverer resolution throws from GetRequiredService.
    /// </summary>
    private static IPluginVault Vault(IServiceProvider sp, string pluginId) =>
        sp.GetRequiredService<SecretLeaseBroker>().For(pluginId);
}
