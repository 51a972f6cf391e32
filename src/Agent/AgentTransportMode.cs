namespace Agent;

/// <summary>
/// The transports the agent can reach the hub by; each name is a value of <c>Agent:Transport:Mode</c>.
/// </summary>
public enum AgentTransportMode
{
    /// <summary>Straight to the hub over mTLS.</summary>
    DirectMtls,

    /// <summary>mTLS to the hub, tunnelled through an Orbit relay.</summary>
    OrbitRelay,
}
