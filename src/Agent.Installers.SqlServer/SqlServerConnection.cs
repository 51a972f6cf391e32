namespace Agent.Installers.SqlServer;

/// <summary>Datos del target SqlServer almacenados en el vault (sqlserver-conn:{SiteName}).</summary>
public sealed record SqlServerConnection(string InstanceRegistryKey, string ServiceName);
