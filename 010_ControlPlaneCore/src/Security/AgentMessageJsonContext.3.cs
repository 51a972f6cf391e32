using System.Text.Json.Serialization;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Security
{
    // Source-generated STJ metadata for the agent-wire types.
    //
    // IMPORTANT — this context does NOT change the wire format. Without an
    // explicit JsonSerializerOptions.PropertyNamingPolicy, both the controller
    // and the agent serialize with JsonSerializerOptions.Default, i.e.
    // PROPERTY NAMES ARE PASCALCASE AS DECLARED (Binding, IdempotencyKey, …),
    // not camelCase. Matching that is the whole point — the controller and the
    // agent must interoperate bit for bit. If PropertyNamingPolicy is ever added
    // to the controller side, every [JsonSerializable] below must move to a
    // matching JsonSourceGenerationOptions.
    [JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false)]
    [JsonSerializable(typeof(AgentCommand))]
    [JsonSerializable(typeof(GenerateCsrCommand))]
    [JsonSerializable(typeof(DeployCertificateCommand))]
    [JsonSerializable(typeof(StoreTargetConnectionCommand))]
    [JsonSerializable(typeof(ScanEndpointsCommand))]
    [JsonSerializable(typeof(TestTargetConnectionCommand))]
    [JsonSerializable(typeof(EnumerateTargetEndpointsCommand))]
    [JsonSerializable(typeof(DiscoverTargetCommand))]
    [JsonSerializable(typeof(ReprofilePackageCommand))]
    [JsonSerializable(typeof(EnumerateVmsCommand))]
    [JsonSerializable(typeof(PublishHttpChallengeCommand))]
    [JsonSerializable(typeof(AgentCommandResult))]
    internal partial class AgentMessageJsonContext : JsonSerializerContext
    {
    }
}
