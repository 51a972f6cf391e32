using System.Text.Json.Serialization;

namespace Agent.Security;

/// <summary>Source-generated JSON for the signed-command ledger kept in the secret store.</summary>
[JsonSerializable(typeof(AgentCommandLedgerState))]
internal partial class AgentCommandLedgerJsonContext : JsonSerializerContext;
