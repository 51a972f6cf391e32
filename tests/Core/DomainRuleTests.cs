/*
 * Tests the domain rules for certificate jobs and endpoints. The issuance state machine is walked
 * on success, on failure and from terminal states. Renewal lead days and discovery scan intervals
 * are resolved, clamped and range-checked. ACME identifiers are checked for wildcards and for
 * where their DNS challenge record lives. The last group covers which hosts a certificate name
 * covers, and how deploy endpoints are chosen from a binding and from stored endpoints.
 */
using ControlPlane.Core.Contracts.Models;
using ControlPlane.Core.Domain;

namespace ControlPlane.Core.Tests;

public sealed class DomainRuleTests
{
    [Fact]
    public void SuccessWalksEveryStateToCommitted()
    {
        // The loop applies Success from Pending until a terminal state is reached and records
        // every state it passes through.
        var states = new List<CertificateJobState> { CertificateJobState.Pending };
        while (!IssuanceStateMachine.IsTerminal(states[^1]))
            states.Add(IssuanceStateMachine.Next(states[^1], StepOutcome.Success));

        Assert.Equal(
            [CertificateJobState.Pending, CertificateJobState.ValidatingDomain, CertificateJobState.Issuing,
             CertificateJobState.Deploying, CertificateJobState.Verifying, CertificateJobState.Committed], states);
    }

    /// <summary>
    /// A failure before deployment ends in Failed; a failure once Deploying or Verifying has
    /// started ends in RolledBack.
    /// </summary>
    [Theory]
    [InlineData(CertificateJobState.Pending, CertificateJobState.Failed)]
    [InlineData(CertificateJobState.ValidatingDomain, CertificateJobState.Failed)]
    [InlineData(CertificateJobState.Issuing, CertificateJobState.Failed)]
    [InlineData(CertificateJobState.Deploying, CertificateJobState.RolledBack)]
    [InlineData(CertificateJobState.Verifying, CertificateJobState.RolledBack)]
    public void FailureRollsBackOnlyOnceDeploymentStarted(CertificateJobState from, CertificateJobState expected) =>
        Assert.Equal(expected, IssuanceStateMachine.Next(from, StepOutcome.Failure));

    /// <summary>
    /// Committed, Failed and RolledBack each throw for any outcome.
    /// </summary>
    [Theory]
    [InlineData(CertificateJobState.Committed, StepOutcome.Success)]
    [InlineData(CertificateJobState.Failed, StepOutcome.Failure)]
    [InlineData(CertificateJobState.RolledBack, StepOutcome.Success)]
    public void TerminalStatesRefuseEveryOutcome(CertificateJobState state, StepOutcome outcome) =>
        Assert.Throws<InvalidOperationException>(() => IssuanceStateMachine.Next(state, outcome));

    /// <summary>
    /// Null and a value too large to parse fall back to 15 days; 1 is raised to 3, 400 is lowered
    /// to 365, and 30 stays 30.
    /// </summary>
    [Theory]
    [InlineData(null, 15)]
    [InlineData("99999999999", 15)]
    [InlineData("1", 3)]
    [InlineData("400", 365)]
    [InlineData("30", 30)]
    public void GlobalLeadDaysFallBackOrClamp(string? configured, int expected) =>
        Assert.Equal(expected, CertificateRenewalPolicy.ResolveGlobalLeadDays(configured));

    /// <summary>
    /// From these boundaries, lead days are valid from 3 to 365, and scan intervals from 5 to 10080
    /// minutes.
    /// </summary>
    [Theory]
    [InlineData(2, false, 4, false)]
    [InlineData(3, true, 5, true)]
    [InlineData(365, true, 10080, true)]
    [InlineData(366, false, 10081, false)]
    public void LeadDaysAndScanIntervalStayInRange(int leadDays, bool leadValid, int intervalMinutes, bool intervalValid)
    {
        Assert.Equal(leadValid, CertificateRenewalPolicy.IsValidLeadDays(leadDays));
        Assert.Equal(intervalValid, DiscoveryScanSchedulePolicy.IsValidInterval(intervalMinutes));
    }

    /// <summary>
    /// Only a leading "*." counts as a wildcard, and only that first label is dropped from the
    /// record name. "*example.com" is not a wildcard and keeps its asterisk, and null gives the
    /// bare "_acme-challenge." prefix.
    /// </summary>
    [Theory]
    [InlineData("*.example.com", true, "_acme-challenge.example.com")]
    [InlineData("example.com", false, "_acme-challenge.example.com")]
    [InlineData("*.*.example.com", true, "_acme-challenge.*.example.com")]
    [InlineData("*example.com", false, "_acme-challenge.*example.com")]
    [InlineData(null, false, "_acme-challenge.")]
    public void WildcardChallengeLivesOnTheBaseName(string? identifier, bool wildcard, string recordName)
    {
        Assert.Equal(wildcard, AcmeIdentifier.IsWildcard(identifier!));
        Assert.Equal(recordName, AcmeIdentifier.ChallengeRecordName(identifier!));
    }

    /// <summary>
    /// A wildcard covers exactly one label. Names are trimmed, a trailing dot is ignored, and case
    /// does not matter. "*.com", a wildcard over an IP address, a double wildcard and empty names
    /// cover nothing.
    /// </summary>
    [Theory]
    [InlineData("*.example.com", "a.example.com", true)]
    [InlineData("*.example.com", "example.com", false)]
    [InlineData("*.example.com", "a.b.example.com", false)]
    [InlineData(" WWW.Example.com. ", "www.example.COM", true)]
    [InlineData("*.com", "example.com", false)]
    [InlineData("*.0.0.1", "127.0.0.1", false)]
    [InlineData("*.*.example.com", "a.b.example.com", false)]
    [InlineData("", "", false)]
    public void NameCoversHost(string certificateName, string host, bool covers) =>
        Assert.Equal(covers, CertificateEndpointSelection.Covers(certificateName, host));

    [Fact]
    public void SelectionPutsBindingFirstThenCoveredUsableEndpoints()
    {
        var binding = new TargetBinding("agent", "IIS", "Default", "www.example.com", 443);
        var stored = new StoredTargetEndpoint[]
        {
            new("api.example.com", 8443, ""), new("other.test", 443, "Other"), new("a.example.com", 0, "Zero"),
            new("b.example.com", 443, "B"),
        };

        // The binding's endpoint comes first. Stored endpoints follow in order when a certificate
        // name covers their host and their port is above zero. The empty site name on
        // api.example.com takes the binding's site "Default"; other.test is not covered, and
        // a.example.com is dropped for port 0.
        Assert.Equal(
            [new DeployEndpoint("Default", "www.example.com", 443), new DeployEndpoint("Default", "api.example.com", 8443),
             new DeployEndpoint("B", "b.example.com", 443)],
            CertificateEndpointSelection.Select(binding, stored, ["*.example.com"]));
        // A stored endpoint with the binding's host (differing only in case and trailing dot) and
        // port takes the binding's place, keeping its own spelling and site.
        Assert.Equal([new DeployEndpoint("Site", "WWW.example.com.", 443)],
            CertificateEndpointSelection.Select(binding, [new("WWW.example.com.", 443, "Site")], ["www.example.com"]));
        // When no stored endpoint is covered, Select returns nothing, not even the binding.
        Assert.Empty(CertificateEndpointSelection.Select(binding, [new("other.test", 443, "Other")], ["*.example.com"]));
    }
}
