/*
 * Picks the endpoints a certificate is deployed to. Stored endpoints are kept only if they have a
 * non-blank host, a port in 1–65535, and a hostname covered by one of the certificate names. The
 * binding's own endpoint is put first unless a kept endpoint already has the same host and port.
 * Host comparison ignores case, surrounding whitespace and one or more trailing dots, and
 * wildcards cover exactly one leftmost label.
 */
using System.Net;
using ControlPlane.Core.Contracts.Models;

namespace ControlPlane.Core.Domain;

public sealed record StoredTargetEndpoint(string Hostname, int Port, string SiteName);

public static class CertificateEndpointSelection
{
    public static IReadOnlyList<DeployEndpoint> Select(
        TargetBinding binding,
        IReadOnlyList<StoredTargetEndpoint> stored,
        IReadOnlyList<string> certificateNames)
    {
        var candidates = stored.Where(e => IsUsable(e) && Covers(certificateNames, e.Hostname)).ToArray();
        // With no matching stored endpoint the result is empty; the binding's endpoint is not
        // returned on its own either.
        if (candidates.Length == 0) return Array.Empty<DeployEndpoint>();
        var merged = new List<DeployEndpoint>(candidates.Length + 1);
        // Only normalized hostname and port are compared, so a stored entry with a different site
        // name still counts as the binding and suppresses the added copy.
        if (!candidates.Any(e => IsSameEndpoint(e, binding)))
            merged.Add(new DeployEndpoint(binding.SiteName, binding.Hostname, binding.Port));
        foreach (var endpoint in candidates)
            merged.Add(new DeployEndpoint(string.IsNullOrWhiteSpace(endpoint.SiteName) ? binding.SiteName : endpoint.SiteName, endpoint.Hostname, endpoint.Port));
        return merged;
    }

    public static bool Covers(IReadOnlyList<string> certificateNames, string host)
    {
        foreach (var name in certificateNames)
            if (Covers(name, host)) return true;
        return false;
    }

    public static bool Covers(string certificateName, string host)
    {
        var pattern = Normalize(certificateName);
        var candidate = Normalize(host);
        if (pattern.Length == 0 || candidate.Length == 0) return false;
        if (!pattern.StartsWith("*.", StringComparison.Ordinal))
            return string.Equals(pattern, candidate, StringComparison.Ordinal);
        var baseName = pattern[2..];
        if (baseName.Length == 0 || baseName.Contains('*', StringComparison.Ordinal)) return false;
        // A base with no dot, such as "*.com", is rejected so a wildcard never spans a whole
        // top-level name.
        if (!baseName.Contains('.', StringComparison.Ordinal)) return false;
        // IP addresses are never covered by a wildcard, though an exact IP name still matches on
        // the branch above.
        if (IPAddress.TryParse(candidate, out _)) return false;
        var separator = candidate.IndexOf('.', StringComparison.Ordinal);
        if (separator <= 0) return false;
        return string.Equals(candidate[(separator + 1)..], baseName, StringComparison.Ordinal);
    }

    private static bool IsUsable(StoredTargetEndpoint endpoint) =>
        !string.IsNullOrWhiteSpace(endpoint.Hostname) && endpoint.Port is > 0 and <= 65535;

    private static bool IsSameEndpoint(StoredTargetEndpoint endpoint, TargetBinding binding) =>
        endpoint.Port == binding.Port &&
        string.Equals(Normalize(endpoint.Hostname), Normalize(binding.Hostname), StringComparison.Ordinal);

    private static string Normalize(string? value) => (value ?? string.Empty).Trim().TrimEnd('.').ToLowerInvariant();
}
