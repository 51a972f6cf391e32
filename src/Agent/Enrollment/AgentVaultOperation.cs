namespace Agent.Enrollment;

/// <summary>The operations of <c>clm-agent vault</c>.</summary>
public enum AgentVaultOperation
{
    Rotate,
    Erase,
    Verify,
    Reseal,
}
