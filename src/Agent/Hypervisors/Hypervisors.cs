/*
 * Discovers the virtual machines on a hypervisor host and reports each as a DiscoveredVmInfo with
 * name, IP, power state and, on Citrix only, OS name. The Citrix client talks JSON-RPC over HTTPS.
 * It logs in for a session, fetches all VM records in one call, then makes one guest-metrics call
 * per eligible VM, and logs out in a finally block. The Hyper-V client pipes a fixed PowerShell
 * script to a local powershell.exe on Windows and parses the compact JSON the script prints. Both
 * clients drop entries without a name.
 */
using System.Net.Http.Json;
using System.Text.Json;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Hypervisors;

/// <summary>
/// Connection details for a hypervisor's management endpoint, handed down by Control.
/// </summary>
public sealed record HypervisorConnectionInfo(
    string Host,
    string Username,
    string Password,
    string? ManagementCertThumbprint = null);

/// <summary>
/// Citrix XenServer / Hypervisor over the XenAPI JSON-RPC surface: log in, enumerate managed
/// VMs (skipping templates and the control domain) with power state and guest-agent IP.
/// Certificate validation is pinned to the management-certificate thumbprint Control supplied.
/// </summary>
public sealed class CitrixXenClient : IHypervisorClient
{
    public string TypeCode => "Citrix";

    /// <summary>
    /// Each enumeration builds its own client. The pinning handler gets the supplied thumbprint,
    /// which may be null, and a key made of a "citrix:" prefix and the host.
    /// </summary>
    private static HttpClient ManagementClient(HypervisorConnectionInfo conn)
        => new(ManagementTlsPinning.CreateHandler(
            conn.ManagementCertThumbprint,
            "citrix:" + conn.Host))
        {
            BaseAddress = new Uri("https://" + conn.Host),
        };

    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        // The login result is the session reference passed first to every later call. GetString
        // throws if that result is not a JSON string.
        var session = (await CallAsync(http, "session.login_with_password", ct, conn.Username, conn.Password))
            .GetString()!;
        // The try begins only after login succeeds, so a failed login leaves no session to log
        // out.
        try
        {
            // The result is an object keyed by VM reference, with each value holding that VM's
            // record. Only the values are read.
            var records = await CallAsync(http, "VM.get_all_records", ct, session);
            var vms = new List<DiscoveredVmInfo>();
            foreach (var prop in records.EnumerateObject())
            {
                var rec = prop.Value;
                // Templates and the control domain also appear as VM records, so they are filtered
                // out here.
                if (Bool(rec, "is_a_template") || Bool(rec, "is_control_domain"))
                {
                    continue;
                }

                // A missing or null name_label becomes an empty string, and that record is
                // skipped.
                var name = rec.TryGetProperty("name_label", out var nameEl) ? nameEl.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(name))
                {
                    continue;
                }

                var power = rec.TryGetProperty("power_state", out var psEl) ? psEl.GetString() : null;
                string? ip = null;
                string? os = null;
                // A reference of OpaqueRef:NULL means the VM has no metrics record, so no call is
                // made. Otherwise one awaited call follows per VM, in sequence.
                if (rec.TryGetProperty("guest_metrics", out var gmEl) &&
                    gmEl.GetString() is { } gmRef and not "OpaqueRef:NULL")
                {
                    (ip, os) = await TryGetGuestMetricsAsync(http, session, gmRef, ct);
                }

                vms.Add(new DiscoveredVmInfo(name, ip, power, os));
            }

            return vms;
        }
        finally
        {
            try
            {
                // Logout reuses ct. If ct is already cancelled, this call fails and the error is
                // swallowed like any other logout failure.
                await CallAsync(http, "session.logout", ct, session);
            }
            catch
            {
                // best effort — the session times out regardless
            }
        }
    }

    /// <summary>
    /// Metrics are optional. Any failure other than cancellation yields (null, null), so one VM's
    /// metrics cannot abort the whole enumeration.
    /// </summary>
    private static async Task<(string? Ip, string? Os)> TryGetGuestMetricsAsync(
        HttpClient http, string session, string gmRef, CancellationToken ct)
    {
        try
        {
            var record = await CallAsync(http, "VM_guest_metrics.get_record", ct, session, gmRef);
            string? ip = null;
            if (record.TryGetProperty("networks", out var nets) && nets.ValueKind == JsonValueKind.Object)
            {
                // The first key ending in "/ip", in document order, wins. For keys "0/ipv6/0" and
                // "0/ip", only "0/ip" matches.
                foreach (var kv in nets.EnumerateObject())
                {
                    if (kv.Name.EndsWith("/ip", StringComparison.Ordinal))
                    {
                        ip = kv.Value.GetString();
                        break;
                    }
                }
            }

            string? os = null;
            // os_version must be an object with a name entry; otherwise os stays null.
            if (record.TryGetProperty("os_version", out var osVersion) &&
                osVersion.ValueKind == JsonValueKind.Object &&
                osVersion.TryGetProperty("name", out var osName))
            {
                os = osName.GetString();
            }

            return (ip, os);
        }
        catch when (!ct.IsCancellationRequested)
        {
            return (null, null);
        }
    }

    private static async Task<JsonElement> CallAsync(
        HttpClient http, string method, CancellationToken ct, params object[] args)
    {
        // Every request carries id 1, and args become the positional params array in their given
        // order.
        var body = new { jsonrpc = "2.0", method, @params = args, id = 1 };
        var response = await http.PostAsJsonAsync("/jsonrpc", body, ct);
        // HTTP failures throw before the body is read. A successful response can still carry a
        // JSON-RPC error, which is checked next.
        response.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
        // An error member that is present but JSON null counts as success.
        if (doc.RootElement.TryGetProperty("error", out var error) &&
            error.ValueKind != JsonValueKind.Null)
        {
            throw new InvalidOperationException($"XenAPI error en {method}: {error}");
        }

        // Clone copies the result out of a document that is disposed on return. A response with no
        // result member makes GetProperty throw KeyNotFoundException.
        return doc.RootElement.GetProperty("result").Clone();
    }

    /// <summary>
    /// Only JSON true, or a string that bool.TryParse reads as true (such as "True"), counts as
    /// true. A missing property gives false.
    /// </summary>
    private static bool Bool(JsonElement el, string prop)
        => el.TryGetProperty(prop, out var p) &&
           (p.ValueKind == JsonValueKind.True ||
            (p.ValueKind == JsonValueKind.String && bool.TryParse(p.GetString(), out var b) && b));
}

/// <summary>
/// Hyper-V needs no direct socket: the Satellite (on Windows) enumerates through the Hyper-V
/// module's <c>Get-VM</c> with credentials that are handed per execution. Names and values
/// travel in environment variables, never spliced into the script.
/// </summary>
public sealed class HyperVClient : IHypervisorClient
{
    public string TypeCode => "HyperV";

    /// <summary>
    /// Host, user and password are read only from the CLM_HV_* variables. Per VM, the first adapter
    /// address containing a dot is kept, so IPv6 addresses are skipped. An adapter query failure
    /// leaves IpAddress null. @($out) makes the output an array even for one or zero VMs.
    /// </summary>
    private const string Script = """
        $ErrorActionPreference='Stop'
        $sec = ConvertTo-SecureString $env:CLM_HV_PASS -AsPlainText -Force
        $cred = New-Object System.Management.Automation.PSCredential($env:CLM_HV_USER, $sec)
        $vms = Get-VM -ComputerName $env:CLM_HV_HOST -Credential $cred
        $out = $vms | ForEach-Object {
            $ip = $null
            try { $ip = (Get-VMNetworkAdapter -VM $_).IPAddresses | Where-Object { $_ -like '*.*' } | Select-Object -First 1 } catch {}
            [pscustomobject]@{ Name = $_.Name; State = [string]$_.State; IpAddress = $ip }
        }
        ConvertTo-Json -InputObject @($out) -Compress
        """;

    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo conn, CancellationToken ct)
    {
        // Other platforms fail here, before any process is started.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("El descubrimiento de Hyper-V requiere un Satellite en Windows.");
        }

        // "-Command -" makes PowerShell read the script from standard input, so the script never
        // appears on the command line.
        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe", "-NoProfile -NonInteractive -Command -")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.Environment["CLM_HV_HOST"] = conn.Host;
        psi.Environment["CLM_HV_USER"] = conn.Username;
        psi.Environment["CLM_HV_PASS"] = conn.Password;

        using var proc = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("No se pudo iniciar powershell.exe.");
        // A cancelled enumeration ends the child too, with the credentials in its environment; one
        // that already exited has nothing to end.
        using var kill = ct.Register(() => { try { proc.Kill(entireProcessTree: true); } catch (InvalidOperationException) { } });
        await proc.StandardInput.WriteAsync(Script);
        // Closing stdin ends the script input, so PowerShell can run it and exit.
        proc.StandardInput.Close();
        // Both streams are drained together, so a full stderr pipe cannot block the child.
        var stderrRead = proc.StandardError.ReadToEndAsync(ct);
        var stdout = await proc.StandardOutput.ReadToEndAsync(ct);
        var stderr = await stderrRead;
        // Both streams have already reached end-of-file at this point; waiting for exit is what
        // makes ExitCode readable.
        await proc.WaitForExitAsync(ct);
        // A failed Get-VM under ErrorActionPreference Stop exits non-zero, and the trimmed stderr
        // goes into the exception.
        if (proc.ExitCode != 0)
        {
            throw new InvalidOperationException($"Get-VM falló (código {proc.ExitCode}): {stderr.Trim()}");
        }

        return Parse(stdout);
    }

    internal static IReadOnlyList<DiscoveredVmInfo> Parse(string json)
    {
        // Blank output gives an empty list. An array is read element by element, a lone object
        // counts as one VM, and any other root kind gives an empty list.
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<DiscoveredVmInfo>();
        }

        using var doc = JsonDocument.Parse(json);
        var vms = new List<DiscoveredVmInfo>();
        if (doc.RootElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                AddVm(el, vms);
            }
        }
        else if (doc.RootElement.ValueKind == JsonValueKind.Object)
        {
            AddVm(doc.RootElement, vms);
        }

        return vms;
    }

    private static void AddVm(JsonElement el, List<DiscoveredVmInfo> vms)
    {
        // Entries without a name are dropped, and a non-string Name makes GetString throw.
        var name = el.TryGetProperty("Name", out var n) ? n.GetString() ?? "" : "";
        if (string.IsNullOrEmpty(name))
        {
            return;
        }

        var state = el.TryGetProperty("State", out var s) ? s.GetString() : null;
        // When no address matched, the script emits null, so only a string value is taken. This
        // path never reports an OS.
        var ip = el.TryGetProperty("IpAddress", out var i) && i.ValueKind == JsonValueKind.String
            ? i.GetString()
            : null;

        vms.Add(new DiscoveredVmInfo(name, ip, state, null));
    }
}
