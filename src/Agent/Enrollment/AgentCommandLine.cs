/*
 * Runs the agent's one-shot console commands: TryRunAsync reads the first argument and handles
 * help, health-check, vault maintenance or enrollment, returning true when it handled one and
 * false so the caller can start the long-running service instead. The health-check and vault
 * branches load the runtime JSON file named on the command line and bind its "Agent" section to
 * AgentOptions. Enrollment reads its token from standard input instead. DescribeAudit turns a
 * vault audit verification and its head into the Spanish text that vault verify prints.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Agent.Crypto;
using Agent.Security;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace Agent.Enrollment;

public static class AgentCommandLine
{
    /// <summary>
    /// Returns false when there are no arguments or the first one is not recognised. Sub-commands
    /// pass args[1..] on, so the option parsers never see the command word.
    /// </summary>
    public static async Task<bool> TryRunAsync(string[] args, CancellationToken ct)
    {
        if (args.Length == 0)
            return false;

        if (args[0] is "--help" or "-h")
        {
            Console.WriteLine("Usage: clm-agent enroll --gateway <https-url/agents> --name <agent-name> [--vault-directory <path>] [--configuration <path>] [--dev-trust-server] --token-stdin\n  --dev-trust-server  DEVELOPMENT-ONLY: trust the local self-signed dev gateway cert (loopback only).\nHealth: clm-agent health-check --runtime-config <path>\nVault:  clm-agent vault rotate --runtime-config <path>\n        clm-agent vault erase  --runtime-config <path> --confirm BORRAR\n        clm-agent vault verify --runtime-config <path>\n        clm-agent vault reseal --runtime-config <path> [--to tpm|os|file]\n          rotate: llave maestra nueva, re-cifrando todo (los secretos se conservan).\n          erase:  llave maestra nueva SIN re-cifrar — irreversible, obliga a re-enrolar.\n          verify: recorre la auditoría encadenada del vault. No toca nada.\n          reseal: la MISMA llave maestra con otro custodio (TPM, SO o fichero). Sin --to,\n                  el mejor que este host ofrezca. No rota la llave ni toca las entradas.\nService: clm-agent [--runtime-config <path>]");
            return true;
        }

        if (string.Equals(args[0], "health-check", StringComparison.Ordinal))
        {
            var healthOptions = AgentHealthCheckCommandOptions.Parse(args[1..]);
            // The runtime file is required (optional: false), so a missing path fails here. A file
            // with no Agent section still yields a default AgentOptions, which the validator then
            // judges.
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(healthOptions.RuntimeConfigurationPath, optional: false, reloadOnChange: false)
                .Build();
            var agentOptions = configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
            AgentOptionsValidator.Validate(agentOptions);

            var health = new AgentHealthCheckCoordinator(
                new AgentIdentityStore(AgentSecretStoreFactory.Create(agentOptions.VaultDirectory)),
                new SignalRAgentHealthClient(NullLoggerFactory.Instance));
            // The success message is printed only if CheckAsync completes without throwing.
            await health.CheckAsync(agentOptions, ct);
            Console.WriteLine("Agent " + agentOptions.AgentId + " authenticated successfully over outbound mTLS.");
            return true;
        }

        if (string.Equals(args[0], "vault", StringComparison.Ordinal))
        {
            var vaultOptions = AgentVaultCommandOptions.Parse(args[1..]);
            var configuration = new ConfigurationBuilder()
                .AddJsonFile(vaultOptions.RuntimeConfigurationPath, optional: false, reloadOnChange: false)
                .Build();
            // Unlike health-check, this branch does not run AgentOptionsValidator, so vault
            // maintenance relies only on the vault directory setting.
            var agentOptions = configuration.GetSection("Agent").Get<AgentOptions>() ?? new AgentOptions();
            // El mismo vault que usa el servicio.
            var directory = AgentSecretStoreFactory.ResolveVaultDirectory(agentOptions.VaultDirectory);
            var vault = new OrbitVault(
                directory,
                AgentSecretStoreFactory.ProtectorFor(directory),
                null);

            if (vaultOptions.Operation == AgentVaultOperation.Verify)
            {
                Console.WriteLine(DescribeAudit(vault.VerifyAudit(), vault.ReadAuditHead()));
            }
            else if (vaultOptions.Operation == AgentVaultOperation.Reseal)
            {
                // With --to, the named level chooses the protector. Without it,
                // BestAvailableProtector chooses, matching the help text's "best this host
                // offers".
                var target = vaultOptions.TargetProtectionLevel is not null
                    ? AgentSecretStoreFactory.ProtectorForLevel(vaultOptions.TargetProtectionLevel)
                    : AgentSecretStoreFactory.BestAvailableProtector();
                var custodian = await vault.ResealAsync(target, ct);
                Console.WriteLine("Vault re-sellado: la llave maestra la custodia ahora '" + custodian +
                    "'. Los secretos y la generación no se tocaron.");
            }
            else if (vaultOptions.Operation == AgentVaultOperation.Rotate)
            {
                var generation = await vault.RotateMasterKeyAsync(ct);
                Console.WriteLine("Llave maestra rotada. El vault quedó en la generación " + generation +
                    " y todos los secretos siguen disponibles.");
            }
            else
            {
                // Any operation other than Verify, Reseal and Rotate ends up here and runs
                // CryptoEraseAsync, so the vault option parser alone decides which commands reach
                // this irreversible branch.
                var generation = await vault.CryptoEraseAsync(ct);
                Console.WriteLine("Vault borrado criptográficamente (generación " + generation +
                    "). Sus entradas ya no se pueden descifrar: este Satellite necesita re-enrolarse.");
            }
            return true;
        }

        if (!string.Equals(args[0], "enroll", StringComparison.Ordinal))
            return false;

        var options = AgentEnrollmentCommandOptions.Parse(args[1..]);
        // Only the first line of standard input is read as the token, which keeps it off the
        // command line. End of input (null) or a blank line throws before the coordinator is
        // built.
        var token = await Console.In.ReadLineAsync(ct);
        if (string.IsNullOrWhiteSpace(token))
            throw new InvalidOperationException("Enrollment token was not provided on standard input.");

        // El mismo directorio que leerá el servicio.
        var coordinator = new AgentEnrollmentCoordinator(
            new AgentIdentityStore(AgentSecretStoreFactory.Create(options.VaultDirectory)),
            new SignalRAgentEnrollmentClient());
        var identity = await coordinator.EnrollAsync(new AgentEnrollmentRequest(
            options.GatewayUrl, options.AgentName, token, options.VaultDirectory, options.ConfigurationPath,
            options.DevTrustServer), ct);

        Console.WriteLine($"Agent enrolled as {identity}. Runtime configuration: {options.ConfigurationPath}");
        return true;
    }

    /// <summary>
    /// Texto para el administrador con el resultado de verificar la auditoría encadenada del vault.
    /// </summary>
    public static string DescribeAudit(VaultAuditVerification audit, VaultAuditHead head)
    {
        // The detail always reports both counts. For example, 1 record and 0 links gives "1
        // registro retenido, 0 eslabones comprobados".
        var detail = Plural(audit.RecordsRead, "registro retenido", "registros retenidos")
            + ", " + Plural(audit.LinksVerified, "eslabón comprobado", "eslabones comprobados");

        // The cases are checked in order: an empty audit, records with no verified link, a chain
        // anchored at genesis, and finally a chain whose older records were archived away.
        if (audit.RecordsRead == 0)
        {
            return "La auditoría del vault está vacía: " + detail + ". El head es el génesis ("
                + head.Hash + ").";
        }

        var tail = "El head es el registro nº " + head.Sequence + " (" + head.Hash + ").";

        // Records with zero verified links mean the retained records could not be chained to
        // anything before them. The text names FirstSequence and leaves integrity to the control
        // plane's remote anchor.
        if (audit.LinksVerified == 0)
        {
            return "La auditoría del vault NO se pudo encadenar: " + detail + ". El primero que quedó es el registro nº "
                + audit.FirstSequence + " y lo anterior ya no está en el archivo, así que de lo que hay sólo "
                + "se validó la forma.\n" + tail + " Si la cadena está intacta o no, hoy sólo lo dice el ancla remota del control plane.";
        }

        if (audit.AnchoredAtGenesis)
        {
            return "La auditoría del vault encadena bien desde el génesis: "
                + detail + ". " + tail;
        }

        // This is reached when links verified but the chain starts at FirstSequence rather than
        // genesis. The message says that nothing before that record was checked.
        return "La auditoría del vault encadena bien desde el registro nº " + audit.FirstSequence + ": "
            + detail + ". " + tail + "\nEl archivo se archivó por delante: este comando no verifica nada anterior al "
            + "registro nº " + audit.FirstSequence + ".";
    }

    /// <summary>
    /// Only a count of exactly 1 takes the singular, so 0 and 2 both use the plural form.
    /// </summary>
    private static string Plural(long count, string one, string many) =>
        count + " " + (count == 1 ? one : many);
}
