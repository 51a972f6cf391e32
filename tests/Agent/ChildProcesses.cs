using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Agent.Tests;

/// <summary>
/// Programs of this test's output folder (clm-agent and the stand-ins) run as child processes in a folder of
/// their own; all are killed and the folder removed at the end.
/// </summary>
public sealed class ChildProcesses : IDisposable
{
    public static readonly TimeSpan Bound = TimeSpan.FromSeconds(90);
    private readonly List<Process> processes = [];

    public string Root { get; } = Directory.CreateTempSubdirectory("agent-e2e-").FullName;

    /// <summary>Environment variables set for every process started after they are added.</summary>
    public Dictionary<string, string> Environment { get; } = [];

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public Process Start(string assembly, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Root,
        };
        foreach (var (name, value) in Environment) info.Environment[name] = value;
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, assembly));
        foreach (var arg in args) info.ArgumentList.Add(arg);
        var process = Process.Start(info)!;
        processes.Add(process);
        return process;
    }

    /// <summary>Starts a stand-in and answers the rest of the first stdout line that starts with each prefix.</summary>
    public async Task<string[]> StartAndReadAsync(string assembly, string[] prefixes, params string[] args)
    {
        var found = prefixes.Select(_ => new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously)).ToArray();
        var process = Start(assembly, args);
        process.OutputDataReceived += (_, e) =>
        {
            for (var i = 0; i < prefixes.Length; i++)
                if (e.Data?.Trim() is { } line && line.StartsWith(prefixes[i])) found[i].TrySetResult(line[prefixes[i].Length..]);
        };
        process.Exited += (_, _) => Array.ForEach(found, f => f.TrySetException(new InvalidOperationException($"{assembly} exited.")));
        process.EnableRaisingEvents = true;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return await Task.WhenAll(found.Select(f => f.Task)).WaitAsync(Bound);
    }

    /// <summary>The relay stand-in over wss, piping sessions to <paramref name="target"/>: its URL and certificate pin.</summary>
    public async Task<(Uri Url, string Pin)> StartRelayAsync(string target)
    {
        var read = await StartAndReadAsync("OrbitRelay.StandIn.dll", ["Relay certificate pin (SHA-256): ", "Now listening on: "],
            "--urls", "https://127.0.0.1:0", "--Target", target);
        return (new Uri(read[1].Replace("https://", "wss://") + "/relay"), read[0]);
    }

    /// <summary>Runs one clm-agent verb to its end and answers its exit code with stdout and stderr.</summary>
    public async Task<(int Code, string Output)> RunAgentAsync(string? stdin, params string[] args)
    {
        var process = Start("clm-agent.dll", args);
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        if (stdin is not null) await process.StandardInput.WriteLineAsync(stdin);
        process.StandardInput.Close();
        await process.WaitForExitAsync().WaitAsync(Bound);
        return (process.ExitCode, await output + await error);
    }

    /// <summary>Runs clm-agent enroll with the hub at <paramref name="hub"/>, its vault beside <paramref name="config"/>.</summary>
    public Task<(int Code, string Output)> EnrollAsync(Uri hub, string token, string config) => RunAgentAsync(token, "enroll",
        "--gateway", hub.AbsoluteUri, "--name", "web1", "--vault-directory", Path.ChangeExtension(config, "vault"),
        "--configuration", config, "--dev-trust-server", "--token-stdin");

    /// <summary>Enrolls with the stand-ins' token and answers the agent id written to <paramref name="config"/>.</summary>
    public async Task<Guid> EnrollAsync(Uri hub, string config)
    {
        var enroll = await EnrollAsync(hub, "s3cret", config);
        Assert.True(enroll.Code == 0, enroll.Output);
        return JsonDocument.Parse(File.ReadAllText(config)).RootElement.GetProperty("Agent").GetProperty("AgentId").GetGuid();
    }

    public void Dispose()
    {
        foreach (var process in processes)
        {
            try { process.Kill(entireProcessTree: true); process.WaitForExit(10_000); } catch (InvalidOperationException) { }
            process.Dispose();
        }
        Directory.Delete(Root, recursive: true);
    }
}
