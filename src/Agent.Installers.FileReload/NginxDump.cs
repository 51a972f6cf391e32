namespace Agent.Installers.FileReload;

/// <summary>
/// Un server block de nginx: a quién sirve, por qué puertos, y de dónde salió la
/// definición que se va a tocar. Es el mismo cruce que <c>apachectl -S</c> ya
/// entrega en Apache.
/// </summary>
public sealed record NginxServerBlock(
    string? ServerName,
    IReadOnlyList<string> Aliases,
    IReadOnlyList<int> Ports,
    string ConfigFile);

/// <summary>
/// Lo que devuelve <c>nginx -T</c>: cada archivo por donde se fue cargando la config
/// y por separado los server blocks, que es lo único que importa para saber si un
/// certificado cubre un endpoint.
/// </summary>
public sealed record NginxDump(
    IReadOnlyList<string> ConfigFiles,
    IReadOnlyList<NginxServerBlock> ServerBlocks);
