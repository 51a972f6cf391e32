/*
 * Four enumerations naming plugin capabilities, field kinds, connection methods and maturity
 * levels, shared by the plugin contracts.
 */
namespace ControlPlane.Core.Contracts.Plugins;

public enum PluginCapability
{
    TestConnection,
    InstallCertificate,
    ValidateInstallation,
    ValidateConfiguration,
    Rollback,
    VerifyRollbackState,
    DiscardCheckpoint,
    DeclareEndpointAuthority,
    Discover,
}

public enum FieldKind { Text, Host, Port, Path, Secret, Thumbprint, MultiLine }

public enum ConnectionMethod { Local, Ssh, HttpsApi }

public enum PluginMaturity { DesignComplete, LabVerified }
