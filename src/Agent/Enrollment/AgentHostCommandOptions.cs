/*
 * Parses the agent service's command line. With no arguments it uses the default runtime file next
 * to the executable; otherwise it accepts exactly "--runtime-config <path>" and makes the path
 * absolute.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Agent.Enrollment;

public sealed record AgentHostCommandOptions(string RuntimeConfigurationPath)
{
    public static AgentHostCommandOptions Parse(IReadOnlyList<string> args)
    {
        if (args.Count == 0) return new AgentHostCommandOptions(AgentRuntimeConfigurationWriter.DefaultPath);
        if (args.Count != 2 || !string.Equals(args[0], "--runtime-config", StringComparison.Ordinal))
            throw new ArgumentException("Agent service accepts only '--runtime-config <path>'. Use 'clm-agent --help' for usage.");
        // A value beginning with "--" is treated as a missing path.
        if (string.IsNullOrWhiteSpace(args[1]) || args[1].StartsWith("--", StringComparison.Ordinal))
            throw new ArgumentException("--runtime-config requires a path.");
        return new AgentHostCommandOptions(Path.GetFullPath(args[1]));
    }
}
