namespace ControlPlane.Core.Domain;

/// <summary>
/// ACME identifier helpers shared by the ACME endpoints and the ACME CA adapter.
/// Per RFC 8555 a wildcard identifier ("*.example.com") has its challenge bound to
/// the base name: the dns-01 TXT record lives at "_acme-challenge.example.com" and
/// the http-01 URL at "/.well-known/acme-challenge/{token}" on example.com.
/// </summary>
public static class AcmeIdentifier
{
    /// <summary>
    /// Both "*.example.com" and "example.com" give "_acme-challenge.example.com", so a wildcard and
    /// its base name share one TXT record name.
    /// </summary>
    private const string ChallengeLabel = "_acme-challenge";
    private const string WildcardPrefix = "*.";

    /// <summary>
    /// Null is not a wildcard. Only one leading "*." is stripped, and the comparison is ordinal.
    /// </summary>
    public static bool IsWildcard(string identifier) =>
        identifier is not null && identifier.StartsWith(WildcardPrefix, StringComparison.Ordinal);

    /// <summary>Domain that actually carries the challenge (strips a wildcard prefix).</summary>
    public static string ChallengeOwner(string identifier) =>
        IsWildcard(identifier) ? identifier[WildcardPrefix.Length..] : identifier;

    /// <summary>FQDN of the dns-01 TXT record for this identifier.</summary>
    public static string ChallengeRecordName(string identifier) =>
        ChallengeLabel + "." + ChallengeOwner(identifier);
}
