using System.Text.Json.Serialization;

namespace Agent.Security;

/// <summary>Source-generated JSON for the offline queue state kept in the secret store.</summary>
[JsonSerializable(typeof(AgentOfflineQueueState))]
internal partial class AgentOfflineQueueJsonContext : JsonSerializerContext;
