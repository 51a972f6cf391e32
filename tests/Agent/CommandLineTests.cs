/*
 * Exercises the agent's command line in process, without a child process: one test captures
 * Console.Out while AgentCommandLine.TryRunAsync handles --help and looks for each verb's usage
 * text, and the other builds a service collection with the plugins chosen for this build and
 * checks that its installers match AgentPluginCatalog and the text Describe prints.
 */
using Agent.Crypto;
using Agent.Enrollment;
using Agent.Security;
using ControlPlane.Core.Contracts;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Tests;

/// <summary><c>clm-agent --help</c> and <c>--describe-package</c>, through the program's own wiring.</summary>
public sealed class CommandLineTests
{
    [Fact]
    public async Task HelpPrintsTheUsageOfEveryVerb()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // Console.Out is shared by the whole process, so the finally block restores the previous
        // writer even when the assertion throws; without it, later output would go into this
        // StringWriter.
        Console.SetOut(output);
        try { Assert.True(await AgentCommandLine.TryRunAsync(["--help"], default)); }
        finally { Console.SetOut(previous); }
        foreach (var verb in new[] { "clm-agent enroll", "health-check", "vault rotate", "--confirm BORRAR", "vault reseal", "Service:" })
            Assert.Contains(verb, output.ToString());
    }

    [Fact]
    public void DescribedTargetTypesAreTheRegisteredInstallers()
    {
        var services = new ServiceCollection();
        services.AddSingleton<ISecretStore>(new AesGcmFileSecretStore(Directory.CreateTempSubdirectory().FullName));
        services.AddSingleton<SecretLeaseBroker>();
        services.AddSelectedAgentPlugins();
        using var provider = services.BuildServiceProvider();

        // Both lists are sorted before comparing, so only the set of target types counts, not the
        // order of registration.
        var installed = provider.GetServices<ITargetInstaller>().Select(i => i.TargetType).Order().ToArray();
        Assert.Equal(AgentPluginCatalog.TargetTypes.Order().ToArray(), installed);
        Assert.StartsWith("profile=full" + Environment.NewLine + "version=", AgentPluginCatalog.Describe());
        Assert.EndsWith("targetTypes=" + string.Join(',', AgentPluginCatalog.TargetTypes), AgentPluginCatalog.Describe());
    }
}
