using ControlPlane.Core.Commands;

namespace ControlPlane.Core.Security;

[System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false)]
[System.Text.Json.Serialization.JsonSerializable(typeof(AgentCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(GenerateCsrCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DeployCertificateCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(StoreTargetConnectionCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ScanEndpointsCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(TestTargetConnectionCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EnumerateTargetEndpointsCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(DiscoverTargetCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(ReprofilePackageCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(EnumerateVmsCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(PublishHttpChallengeCommand))]
[System.Text.Json.Serialization.JsonSerializable(typeof(AgentCommandResult))]
internal partial class AgentMessageJsonContext : System.Text.Json.Serialization.JsonSerializerContext;
