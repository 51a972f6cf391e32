// Stands in for the XenAPI JSON-RPC endpoint (/jsonrpc) of a XenServer host (not to be had here):
// session.login_with_password, VM.get_all_records, VM_guest_metrics.get_record and session.logout; the VMs
// are the ones configured at start.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Appliances.StandIn;

public static class XenServerApi
{
    public static void Map(WebApplication app, StandInCredentials credentials, IReadOnlyList<StandInVm> vms)
    {
        var sessions = new ConcurrentDictionary<string, byte>();
        // A running VM whose guest reports an address or an OS has guest metrics.
        bool HasMetrics(StandInVm vm) => vm.On && (vm.Ip ?? vm.Os) is not null;

        app.MapPost("/jsonrpc", async (HttpRequest r) =>
        {
            var call = await r.ReadFromJsonAsync<JsonObject>();
            var args = call?["params"] as JsonArray ?? [];
            string? Arg(int i) => args.Count > i ? (string?)args[i] : null;
            IResult Answer(JsonNode? result, JsonNode? error = null) => Results.Json(new JsonObject
            {
                ["jsonrpc"] = "2.0", [error is null ? "result" : "error"] = error ?? result, ["id"] = call?["id"]?.DeepClone(),
            });
            IResult Failure(params string[] description) => Answer(null, new JsonObject
            {
                ["code"] = 1, ["message"] = description[0], ["data"] = new JsonArray(description.Skip(1).Select(d => (JsonNode?)d).ToArray()),
            });

            var method = (string?)call?["method"];
            if (method == "session.login_with_password")
            {
                if (Arg(0) != credentials.Username || Arg(1) != credentials.Password)
                    return Failure("SESSION_AUTHENTICATION_FAILED", Arg(0) ?? "", "Authentication failure");
                var session = "OpaqueRef:" + Guid.NewGuid();
                sessions[session] = 0;
                return Answer(session);
            }
            if (Arg(0) is not { } s || !sessions.ContainsKey(s)) return Failure("SESSION_INVALID", Arg(0) ?? "");
            switch (method)
            {
                case "session.logout":
                    sessions.TryRemove(s, out _);
                    return Answer("");
                // A real host's VM.get_all_records also holds templates, snapshots and the control
                // domain, and each record has many more fields. This stub lists only the
                // configured VMs, with five fields each.
                case "VM.get_all_records":
                    var records = new JsonObject();
                    for (var i = 0; i < vms.Count; i++)
                        records["OpaqueRef:vm-" + (i + 1)] = new JsonObject
                        {
                            ["name_label"] = vms[i].Name, ["power_state"] = vms[i].On ? "Running" : "Halted",
                            ["is_a_template"] = false, ["is_control_domain"] = false,
                            ["guest_metrics"] = HasMetrics(vms[i]) ? "OpaqueRef:gm-" + (i + 1) : "OpaqueRef:NULL",
                        };
                    return Answer(records);
                case "VM_guest_metrics.get_record":
                    if (Enumerable.Range(0, vms.Count).FirstOrDefault(i => "OpaqueRef:gm-" + (i + 1) == Arg(1) && HasMetrics(vms[i]), -1) is not (>= 0 and var index))
                        return Failure("HANDLE_INVALID", "VM_guest_metrics", Arg(1) ?? "");
                    var vm = vms[index];
                    // Real guest metrics records have many more fields. Here only networks and
                    // os_version are filled, from the configured Ip and Os.
                    return Answer(new JsonObject
                    {
                        ["networks"] = vm.Ip is null ? new JsonObject() : new JsonObject { ["0/ip"] = vm.Ip },
                        ["os_version"] = vm.Os is null ? new JsonObject() : new JsonObject { ["name"] = vm.Os },
                    });
                default:
                    return Failure("MESSAGE_METHOD_UNKNOWN", method ?? "");
            }
        });
    }
}
