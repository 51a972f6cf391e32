/*
 * Immutable records for commands derived from AgentCommand, each holding only the values it is
 * constructed with, plus two result records: a named step's success flag with optional detail, and
 * an observed endpoint with its address, SHA-256 fingerprint and observation time.
 */
using System;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Commands;

public sealed record EnumerateTargetEndpointsCommand(string TargetType, string Hostname, int Port) : AgentCommand
{
}

public sealed record DiscoverTargetCommand(TargetBinding Binding) : AgentCommand
{
}

public sealed record ReprofilePackageCommand(ReprofilePackageDescriptor Package) : AgentCommand
{
    /// <summary>
    /// The constructor does not set this and only an object initializer can, so it stays null when
    /// no plan is supplied.
    /// </summary>
    public ReprofileActivationPlan? Activation { get; init; }
}

public sealed record EnumerateVmsCommand(string TypeCode, string ConnectionName) : AgentCommand
{
}

public sealed record PublishHttpChallengeCommand(string TargetType, string SiteName, string WebrootPath, string Token, string KeyAuthorization, bool Remove) : AgentCommand
{
}

public sealed record SetTransportCommand(string Mode, AgentRelayTarget? Relay) : AgentCommand
{
}

/// <summary>
/// Detail may be omitted and is then null.
/// </summary>
public sealed record AgentStepResult(string StepName, bool Success, string? Detail = null)
{
}

public sealed record ObservedTargetEndpoint(string Hostname, int Port, string ObservedIpAddress, string ObservedFingerprintSha256, DateTimeOffset ObservedAt)
{
}
