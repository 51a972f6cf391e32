using System.Text.RegularExpressions;

namespace ControlPlane.Core.Contracts;

/// <summary>
/// Thrown when a called <c>ICertificateAuthority</c> *definitively rejects* an
/// issuance attempt — a 4xx ACME problem+json that is none of the kinds a caller
/// legitimately retries past (<c>rateLimited</c> / <c>badNonce</c> / 5xx). That
/// rejection is a named, terminal, operator-actionable outcome and it **must** read as
/// one: never <c>NotSupportedException</c>, never 500, never a leaked fingerprint.
///
/// <para>The type <i>carries only what is safe to show to the world</i>: the problem's
/// type and detail. There are no headers, no account URL and, above all, no
/// thumbprint — a thumbprint identifies a tenant's account to anyone who asks for it.</para></summary>
public sealed class CertificateAuthorityRejectedException : Exception
{
    // A CA is entitled to put whatever it likes in `detail`. Long enough to be useful,
    // short enough for a flash error message.
    private const int DetailMaxLength = 200;

    /// <summary>
    /// The raw type and detail are stored as given. Code and Detail clean them on every read, so
    /// the unfiltered values stay available on the properties.
    /// </summary>
    public CertificateAuthorityRejectedException(
        string message, string problemType, string problemDetail, Exception? inner = null)
        : base(message, inner)
    {
        ProblemType = problemType;
        ProblemDetail = problemDetail;
    }

    /// <summary>The problem document's <c>type</c> as the CA wrote it — e.g.
    /// <c>urn:ietf:params:acme:error:unauthorized</c>. May be <c>null</c> when the CA
    /// answered 4xx with a body that was not a problem+json at all.</summary>
    public string? ProblemType { get; }

    /// <summary>The problem document's <c>detail</c>. For an HTTP-01 refusal this is the
    /// CA enumerating the reasons in prose; for a 429 it is its account of the pool.</summary>
    public string? ProblemDetail { get; }

    /// <summary>
    /// The machine-readable story — the final segment of the ACME error URN, exactly as
    /// the CA wrote it: <c>badCSR</c>, <c>unauthorized</c>, <c>rateLimited</c>,
    /// <c>badNonce</c>. <c>null</c> when the CA did not speak a problem+json, or spoke a
    /// <c>type</c> that is not an ACME error URN.
    ///
    /// <para>Surfaced rather than reworded. The CA's own token stops a support thread
    /// saying "my cert failed, again".</para>
    /// </summary>
    public string? Code
    {
        get
        {
            var type = ProblemType;
            // Returns only the final segment. "urn:ietf:params:acme:error:badCSR" yields "badCSR",
            // and any other prefix or an extra trailing segment yields null.
            return type is not null && AcmeProblemUrn.Match(type) is { Success: true } m
                ? m.Groups[1].Value
                : null;
        }
    }

    /// <summary>The problem document's <c>detail</c>, made safe for a flash line: control
    /// characters — CR / LF are the point, they stop a crafted value forging a second,
    /// convincing "the CA says" line — stripped, trimmed, capped. <c>null</c> when there
    /// is nothing left to show.
    /// </summary>
    public string? Detail
    {
        get
        {
            if (ProblemDetail is null) return null;
            // Every control character is removed, not only CR and LF, so tabs go too: "bad\r\nCSR"
            // becomes "badCSR".
            var kept = new string(ProblemDetail.Where(
                c => !char.IsControl(c)).ToArray());
            // Trimming runs before the cap, so whitespace-only detail gives null, and a
            // 250-character detail keeps its first 200 characters after trimming.
            return kept.Trim() is { Length: > 0 } clean
                ? clean[..Math.Min(DetailMaxLength, clean.Length)]
                : null;
        }
    }

    /// <summary>
    /// Anchored at both ends and case-sensitive. The token must start with a lowercase letter and
    /// be 3 to 64 characters long.
    /// </summary>
    private static readonly Regex AcmeProblemUrn = new(
        @"^urn:ietf:params:acme:error:([a-z][a-zA-Z0-9]{2,63})$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
