using System;

namespace ControlPlane.Core.Commands
{
    /// <summary>
    /// Base for every command the controller sends; each instance gets its own idempotency key.
    /// </summary>
    public abstract record AgentCommand
    {
        /// <summary>
        /// Defaults to a fresh 32-hex-digit GUID with no dashes, so replays must copy it
        /// explicitly.
        /// </summary>
        public string IdempotencyKey { get; init; } = Guid.NewGuid().ToString("N");
        public Guid? CorrelationId { get; init; }
    }
}
