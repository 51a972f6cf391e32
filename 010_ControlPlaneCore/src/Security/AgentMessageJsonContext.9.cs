using System.Text.Json.Serialization;
using ControlPlane.Core.Commands;

namespace ControlPlane.Core.Security;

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
