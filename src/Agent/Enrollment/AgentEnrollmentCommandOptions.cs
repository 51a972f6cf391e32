/*
 * Turns the enrollment command line into a validated options record and throws ArgumentException
 * at the first bad token. Parse walks the list once. Two flags take no value, and four flags each
 * take the next token. It then checks the required values and fills in defaults for the vault
 * directory and the configuration path. The token itself is never read here: Parse only insists
 * that --token-stdin was given, so the caller must read the token from standard input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Agent.Enrollment;

public sealed record AgentEnrollmentCommandOptions(
    Uri GatewayUrl,
    string AgentName,
    string VaultDirectory,
    string ConfigurationPath,
    bool DevTrustServer = false)
{
    public static AgentEnrollmentCommandOptions Parse(IReadOnlyList<string> args)
    {
        // Keys are compared ordinally, so "--Gateway" is rejected as unsupported rather than
        // matched to "--gateway".
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var tokenFromStdin = false;
        var devTrustServer = false;
        for (var index = 0; index < args.Count; index++)
        {
            var argument = args[index];
            if (string.Equals(argument, "--token-stdin", StringComparison.Ordinal))
            {
                if (tokenFromStdin) throw new ArgumentException("--token-stdin can only be specified once.");
                tokenFromStdin = true;
                continue;
            }

            // Opt-in, sólo para pruebas de laboratorio contra servidores con
            // certificado autofirmado (IIS local). Nunca forma parte del agente
            // de producción ni de la ruta documentada.
            if (string.Equals(argument, "--dev-trust-server", StringComparison.Ordinal))
            {
                if (devTrustServer) throw new ArgumentException("--dev-trust-server can only be specified once.");
                devTrustServer = true;
                continue;
            }

            if (argument is not ("--gateway" or "--name" or "--vault-directory" or "--configuration"))
                throw new ArgumentException($"Unsupported enrollment argument '{argument}'.");
            // A next token that starts with "--" counts as a missing value, so "--name --gateway
            // x" fails here instead of naming the agent "--gateway".
            if (index + 1 >= args.Count || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException($"Enrollment argument '{argument}' requires a value.");
            // The prefix increment consumes the value token so the loop skips it, and TryAdd
            // rejects a repeated flag instead of letting the last one win.
            if (!values.TryAdd(argument, args[++index]))
                throw new ArgumentException($"Enrollment argument '{argument}' can only be specified once.");
        }

        if (!tokenFromStdin)
            throw new ArgumentException("Enrollment token must be supplied through standard input using --token-stdin.");
        // Both an http URL and a relative string such as "gw.local" end in this same error.
        if (!Uri.TryCreate(Require(values, "--gateway"), UriKind.Absolute, out var gatewayUrl)
            || gatewayUrl.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("--gateway must be an absolute HTTPS URL.");
        // Trimming happens before the length check, so " ab " is stored as the 2-character name
        // "ab".
        var agentName = Require(values, "--name").Trim();
        if (agentName.Length is < 1 or > 150 || agentName.Any(char.IsControl))
            throw new ArgumentException("--name must contain 1 to 150 characters and no control characters.");
        // When the flag is absent this defaults to "vault", and the crypto factory resolves it
        // rather than Path.GetFullPath.
        var vaultDirectory = Agent.Crypto.AgentSecretStoreFactory.ResolveVaultDirectory(
            values.GetValueOrDefault("--vault-directory") ?? "vault");
        var configurationPath = Path.GetFullPath(
            values.GetValueOrDefault("--configuration") ?? AgentRuntimeConfigurationWriter.DefaultPath);
        return new AgentEnrollmentCommandOptions(gatewayUrl, agentName, vaultDirectory, configurationPath, devTrustServer);
    }

    private static string Require(IReadOnlyDictionary<string, string> values, string name)
        => values.TryGetValue(name, out var value) && !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new ArgumentException($"Enrollment argument '{name}' is required.");
}
