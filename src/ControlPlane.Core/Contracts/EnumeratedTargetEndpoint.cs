/*
 * Immutable value record pairing a site name with one hostname and port.
 */
namespace ControlPlane.Core.Contracts;

public sealed record EnumeratedTargetEndpoint(string SiteName, string Hostname, int Port);
