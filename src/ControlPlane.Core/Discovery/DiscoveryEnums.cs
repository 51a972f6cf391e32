namespace ControlPlane.Core.Discovery;

public enum TargetKind { SqlServer }

/// <summary>Where a deployed certificate bundle is kept on the target.</summary>
public enum ManagedCertificateStoreType { PemFiles, Pkcs12, JavaKeyStore, WindowsCertificateStore }
