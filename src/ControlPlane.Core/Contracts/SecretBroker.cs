/*
 * Declares the scope record of a secret lease and the exception for a denied lease.
 */
using System;

namespace ControlPlane.Core.Contracts;

public sealed record SecretLeaseScope(string PluginId, string TargetType, string TargetName, string Operation);

public sealed class SecretLeaseDeniedException : Exception
{
    public SecretLeaseDeniedException(string message) : base(message) { }
}
