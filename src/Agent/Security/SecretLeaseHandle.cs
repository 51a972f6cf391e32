using ControlPlane.Core.Contracts;

namespace Agent.Security;

/// <summary>
/// Un lease es el período en que el plugin puede pedirle secretos al vault.
/// Al cerrarse deja de poder: la ejecución no debe dejar puerta de escape.
/// </summary>
public abstract class SecretLeaseHandle : IDisposable
{
    public abstract ISecretLease Lease { get; }
    /// <summary>
    /// Ends the lease; references kept to it stop working afterwards.
    /// </summary>
    public abstract void Dispose();
}
