namespace ControlPlane.Core.Domain;

/// <summary>Lifecycle states of a certificate job (see <see cref="IssuanceStateMachine"/>).</summary>
public enum CertificateJobState { Pending, ValidatingDomain, Issuing, Deploying, Verifying, Committed, Failed, RolledBack }

public enum StepOutcome { Success, Failure }
