// Stands in for the vSphere Automation REST API of a vCenter (not to be had here): session login with Basic
// credentials, the VM list and a VM's guest identity, and logout; the VMs are the ones configured at start.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Appliances.StandIn;

public static class VsphereApi
{
    public static void Map(WebApplication app, StandInCredentials credentials, IReadOnlyList<StandInVm> vms)
    {
        var sessions = new ConcurrentDictionary<string, byte>();
        static IResult Error(int status, string type) => Results.Json(new { error_type = type, messages = Array.Empty<object>() }, statusCode: status);
        bool Authorized(HttpRequest r) => r.Headers["vmware-api-session-id"].ToString() is { Length: > 0 } s && sessions.ContainsKey(s);
        string Id(int index) => "vm-" + (index + 1);

        app.MapPost("/api/session", (HttpRequest r) =>
        {
            var header = r.Headers.Authorization.ToString();
            string? given = null;
            try { given = header.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) : null; }
            catch (FormatException) { }
            if (given != credentials.Username + ":" + credentials.Password) return Error(401, "UNAUTHENTICATED");
            var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            sessions[session] = 0;
            return Results.Json(session, statusCode: 201);
        });

        app.MapDelete("/api/session", (HttpRequest r) =>
            sessions.TryRemove(r.Headers["vmware-api-session-id"].ToString(), out _) ? Results.NoContent() : Error(401, "UNAUTHENTICATED"));

        app.MapGet("/api/vcenter/vm", (HttpRequest r) => !Authorized(r) ? Error(401, "UNAUTHENTICATED")
            : Results.Json(vms.Select((vm, i) => new { vm = Id(i), name = vm.Name, power_state = vm.On ? "POWERED_ON" : "POWERED_OFF" })));

        // Without a running guest that reports an address or an OS, there is no identity to give.
        app.MapGet("/api/vcenter/vm/{id}/guest/identity", (string id, HttpRequest r) =>
        {
            if (!Authorized(r)) return Error(401, "UNAUTHENTICATED");
            if (Enumerable.Range(0, vms.Count).FirstOrDefault(i => Id(i) == id, -1) is not (>= 0 and var index)) return Error(404, "NOT_FOUND");
            var vm = vms[index];
            return vm.On && (vm.Ip ?? vm.Os) is not null
                ? Results.Json(new { ip_address = vm.Ip, host_name = vm.Name, full_name = new { default_message = vm.Os, id = "", args = Array.Empty<string>() } })
                : Error(503, "SERVICE_UNAVAILABLE");
        });
    }
}
