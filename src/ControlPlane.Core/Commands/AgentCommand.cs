/*
 * Defines the command records sent to agents, serialized with System.Text.Json under a "$type"
 * discriminator so a receiver reading an AgentCommand gets back the concrete record. Each record
 * carries its payload as positional properties and inherits an idempotency key and an optional
 * correlation id from the base.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Security;

namespace ControlPlane.Core.Commands;

/// <summary>
/// The $type strings are the wire names, so renaming one breaks reading messages already sent. A
/// command type not listed here cannot be serialized through AgentCommand. Each instance gets its
/// own idempotency key.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(GenerateCsrCommand), "generateCsr")]
[JsonDerivedType(typeof(DeployCertificateCommand), "deploy")]
[JsonDerivedType(typeof(StoreTargetConnectionCommand), "storeConn")]
[JsonDerivedType(typeof(ScanEndpointsCommand), "scanEndpoints")]
[JsonDerivedType(typeof(TestTargetConnectionCommand), "testConn")]
[JsonDerivedType(typeof(EnumerateTargetEndpointsCommand), "enumerateEndpoints")]
[JsonDerivedType(typeof(DiscoverTargetCommand), "discoverTarget")]
[JsonDerivedType(typeof(ReprofilePackageCommand), "reprofilePackage")]
[JsonDerivedType(typeof(EnumerateVmsCommand), "enumerateVms")]
[JsonDerivedType(typeof(PublishHttpChallengeCommand), "publishHttpChallenge")]
[JsonDerivedType(typeof(SetTransportCommand), "setTransport")]
public abstract record AgentCommand
{
    /// <summary>
    /// The initializer runs on each construction and yields 32 hex digits without hyphens ("N"
    /// format); a `with` copy keeps the source's key unless the copy sets it again.
    /// </summary>
    public string IdempotencyKey { get; init; } = Guid.NewGuid().ToString("N");
    public Guid? CorrelationId { get; init; }
}

public sealed record GenerateCsrCommand(IReadOnlyList<string> DnsNames, string KeyAlgorithm)
    : AgentCommand;

/// <summary>
/// Callers may leave out Endpoints, which then stays null.
/// </summary>
public sealed record DeployCertificateCommand(
    TargetBinding Binding,
    CertificateMaterial Material,
    ExpectedCertificate Expected,
    IReadOnlyList<DeployEndpoint>? Endpoints = null)
    : AgentCommand;

public sealed record StoreTargetConnectionCommand(string VaultKey, AgentCredentialEnvelope Envelope)
    : AgentCommand;

public sealed record ScanEndpointsCommand(IReadOnlyList<ScanTarget> Endpoints) : AgentCommand;

/// <summary>
/// Only the target type and site name are required; an omitted Hostname is empty and an omitted
/// Port is 443.
/// </summary>
public sealed record TestTargetConnectionCommand(
    string TargetType,
    string SiteName,
    string Hostname = "",
    int Port = 443)
    : AgentCommand;
