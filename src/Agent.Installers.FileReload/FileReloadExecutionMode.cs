namespace Agent.Installers.FileReload;

/// <summary>Where the plugin's file and command operations run.</summary>
public enum FileReloadExecutionMode
{
    /// <summary>On the agent's own host.</summary>
    Local,

    /// <summary>On the connection's management host, over SSH.</summary>
    Ssh,
}
