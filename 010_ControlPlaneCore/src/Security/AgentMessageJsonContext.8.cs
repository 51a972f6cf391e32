using System.Text.Json.Serialization;
using ControlPlane.Core.Commands;

namespace ControlPlane.Core.Security;

/// <summary>
/// Source-generated metadata for the agent message-security wire types
/// (<see cref="AgentCredentialEnvelope"/>, <see cref="AgentRelayTarget"/>) and
/// the command/result records they carry.
/// <para>
/// <see cref="AgentCommand"/> and <see cref="AgentCommandResult"/> polymorphism
/// (the <c>Name</c> discriminator) is derived from the <c>JsonDerivedType</c>
/// annotations on the <c>[JsonPolymorphic]</c> base types; this context only
/// needs to register each concrete member type so the generator emits
/// metadata for the underlying property shapes. Derived types of the
/// <c>AgentCommand</c> / <c>AgentCommandResult</c> hierarchies MUST be
/// registered here or System.Text.Json will throw <c>NotSupportedException</c>
/// at serialize time.
/// </para>
/// </summary>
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
