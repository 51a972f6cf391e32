using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace Agent.Hypervisors;

/// <summary>Read-only VMware vSphere (REST API) inventory enumeration.</summary>
public sealed class VmwareVsphereClient : IHypervisorClient
{
    public string TypeCode => "VMware";

    /// <summary>
    /// The handler checks the server certificate against the stored thumbprint. A new client is
    /// built per call and disposed by the caller.
    /// </summary>
    private static HttpClient ManagementClient(HypervisorConnectionInfo conn) => new(ManagementTlsPinning.CreateHandler(conn.ManagementCertThumbprint, "vmware:" + conn.Host))
    {
        BaseAddress = new Uri("https://" + conn.Host),
    };

    public async Task<IReadOnlyList<DiscoveredVmInfo>> EnumerateAsync(HypervisorConnectionInfo conn, CancellationToken ct)
    {
        using var http = ManagementClient(conn);
        // Login happens before the try, so a failed sign-in leaves no session to delete and skips
        // the finally block.
        var sessionId = await LoginAsync(http, conn, ct);
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, "/api/vcenter/vm");
            // Every call after login carries the session id in this header. No Basic credentials
            // are sent again.
            req.Headers.Add("vmware-api-session-id", sessionId);
            var resp = await http.SendAsync(req, ct);
            resp.EnsureSuccessStatusCode();
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var list = new List<DiscoveredVmInfo>();
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // Entries without a usable name are skipped rather than reported with an empty
                // name.
                var name = item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(name))
                    continue;

                var powerState = item.TryGetProperty("power_state", out var ps) ? ps.GetString() : null;

                // Surface guest IP + guest OS for powered-on VMs.
                // VMware Tools may not be running, in which case the endpoint returns 503 / empty —
                // both fields render as null in that case.
                string? ip = null;
                string? guestOs = null;
                // Guest identity is queried only for running VMs that carry a "vm" id, costing one
                // extra request per such VM.
                if (powerState == "POWERED_ON" && item.TryGetProperty("vm", out var vmIdEl) && vmIdEl.GetString() is { } vmId)
                {
                    (ip, guestOs) = await TryGetGuestIdentityAsync(http, sessionId, vmId, ct);
                }

                list.Add(new DiscoveredVmInfo(name, ip, powerState, guestOs));
            }
            return list;
        }
        finally
        {
            using var del = new HttpRequestMessage(HttpMethod.Delete, "/api/session");
            del.Headers.Add("vmware-api-session-id", sessionId);
            // Sign-out is best-effort: a failed or cancelled DELETE is swallowed so it never
            // replaces the result or the exception from the try block.
            try { await http.SendAsync(del, ct); } catch { }
        }
    }

    private static async Task<string> LoginAsync(HttpClient http, HypervisorConnectionInfo conn, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, "/api/session");
        var basic = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{conn.Username}:{conn.Password}"));
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", basic);
        var resp = await http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        // Accepts both response shapes: an object wrapping the id in "value", or a bare JSON
        // string holding the id itself.
        return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("value", out var v)
            ? v.GetString()!
            : doc.RootElement.GetString()!;
    }

    /// <summary>
    /// Best-effort guest-IP + guest-OS lookup via <c>GET /api/vcenter/vm/{vm}/guest/identity</c>.
    /// Returns (null, null) on any failure but cancellation, so a missing/stopped VMware Tools daemon doesn't fail the discovery.
    /// </summary>
    private static async Task<(string? ip, string? osName)> TryGetGuestIdentityAsync(HttpClient http, string sessionId, string vmId, CancellationToken ct)
    {
        // Any failure here, including a parse error, yields (null, null) so one VM cannot abort
        // the whole listing. The caller's cancellation still propagates.
        try
        {
            // The VM id is escaped so it stays a single path segment.
            using var req = new HttpRequestMessage(HttpMethod.Get, $"/api/vcenter/vm/{Uri.EscapeDataString(vmId)}/guest/identity");
            req.Headers.Add("vmware-api-session-id", sessionId);
            var resp = await http.SendAsync(req, ct);
            if (!resp.IsSuccessStatusCode) return (null, null);
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            var root = doc.RootElement;
            // Schema (vSphere 7+): { ip_address, hostname, full_name: { default_message, ... }, name, family, ... }
            var ip = root.TryGetProperty("ip_address", out var ipEl) ? ipEl.GetString() : null;
            string? os = null;
            // Prefers full_name.default_message and falls back to "name" only when full_name is
            // absent or not an object.
            if (root.TryGetProperty("full_name", out var full) && full.ValueKind == JsonValueKind.Object && full.TryGetProperty("default_message", out var msg))
                os = msg.GetString();
            else if (root.TryGetProperty("name", out var n))
                os = n.GetString();
            return (ip, os);
        }
        catch when (!ct.IsCancellationRequested)
        {
            return (null, null);
        }
    }
}
