namespace ControlPlane.Core.Security;

using System.Text.Json;
using System.Text.Json.Serialization;

[JsonSourceGenerationOptions(PropertyNameCaseInsensitive = false)]
[JsonSerializable(typeof(Commands.AgentCommand))]
[JsonSerializable(typeof(Commands.GenerateCsrCommand))]
[JsonSerializable(typeof(Commands.DeployCertificateCommand))]
[JsonSerializable(typeof(Commands.StoreTargetConnectionCommand))]
[JsonSerializable(typeof(Commands.ScanEndpointsCommand))]
[JsonSerializable(typeof(Commands.TestTargetConnectionCommand))]
[JsonSerializable(typeof(Commands.EnumerateTargetEndpointsCommand))]
[JsonSerializable(typeof(Commands.DiscoverTargetCommand))]
[JsonSerializable(typeof(Commands.ReprofilePackageCommand))]
[JsonSerializable(typeof(Commands.EnumerateVmsCommand))]
[JsonSerializable(typeof(Commands.PublishHttpChallengeCommand))]
[JsonSerializable(typeof(Commands.AgentCommandResult))]
internal partial class AgentMessageJsonContext : JsonSerializerContext;
