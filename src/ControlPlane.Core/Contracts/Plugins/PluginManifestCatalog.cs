/*
 * Describes every supported deployment plugin and its target types as plain data, with no loading
 * or discovery. For each target it records the connection methods, configuration and credential
 * fields, fixed ports, capability set, certificate format, vault prefixes, operating systems, and
 * the texts on permissions, verification and rollback. Small factory helpers build FieldSpec
 * entries with a fixed kind. Core builds each capability set on top of the three installer
 * capabilities, and FileReloadPair builds the 'Apache' and 'Nginx' manifests from one template.
 * All is built once when the type initializes, AllTargetTypes flattens it, and FindTargetType
 * looks up a target code without regard to case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ControlPlane.Core.Contracts.Plugins
{
    /// <summary>
    /// Catálogo estático de tipos de destino y de plugins soportados. Lista DATOS;
    /// NO carga ensamblados en tiempo de ejecución ni 'descubre' plugins.
    /// </summary>
    public static class PluginManifestCatalog
    {
        /// <summary>
        /// Being a const, "1" is copied into each consuming assembly at compile time, so a change
        /// reaches those assemblies only once they are recompiled.
        /// </summary>
        public const string ContractVersion = "1";

        /// <summary>
        /// Certificate format tags. Each manifest lists exactly one of them: "Pem" for the
        /// file-reload, API and script targets, and "Pkcs12" for 'IIS', the two 'cisco' targets,
        /// 'Tomcat', 'SqlServer', 'Exchange' and 'Oracle'.
        /// </summary>
        private const string Pem = "Pem";
        private const string Pkcs12 = "Pkcs12";
        /// <summary>
        /// Operating system tags, kept in lower case. 'IIS', 'SqlServer' and 'Exchange' declare
        /// only the windows tag; every other target declares both tags.
        /// </summary>
        private const string Linux = "linux";
        private const string Windows = "windows";

        /// <summary>
        /// 'InstallCertificate' + 'ValidateInstallation' + 'Rollback': la base común
        /// de todas las combinaciones de capabilities de este catálogo.
        /// </summary>
        private static readonly PluginCapability[] InstallerCore =
        {
            PluginCapability.InstallCertificate,
            PluginCapability.ValidateInstallation,
            PluginCapability.Rollback,
        };

        /// <summary>InstallerCore más 'TestConnection'.</summary>
        private static readonly PluginCapability[] Tested = Core(PluginCapability.TestConnection);

        /// <summary>
        /// Holds seven capabilities: the three from InstallerCore, then TestConnection,
        /// VerifyRollbackState and Discover. Only the 'IIS' target uses it.
        /// </summary>
        private static readonly PluginCapability[] TestedVerifiableAndDiscoverable = Core(
            PluginCapability.TestConnection,
            PluginCapability.VerifyRollbackState,
            PluginCapability.Discover);

        /// <summary>
        /// Holds eight capabilities: the core three plus test, rollback-state verification,
        /// checkpoint discard and configuration validation, but not Discover. Only the 'HAProxy'
        /// target uses it.
        /// </summary>
        private static readonly PluginCapability[] TestedVerifiableAndDisposable = Core(
            PluginCapability.TestConnection,
            PluginCapability.VerifyRollbackState,
            PluginCapability.DiscardCheckpoint,
            PluginCapability.ValidateConfiguration);

        /// <summary>
        /// The largest set, with eight capabilities: the core three followed by five extras.
        /// FileReloadPair hands it to both 'Apache' and 'Nginx'.
        /// </summary>
        private static readonly PluginCapability[] TestedVerifiableDisposableAndDiscoverable = Core(
            PluginCapability.TestConnection,
            PluginCapability.VerifyRollbackState,
            PluginCapability.DiscardCheckpoint,
            PluginCapability.ValidateConfiguration,
            PluginCapability.Discover);

        /// <summary>
        /// Holds five capabilities: the core three, TestConnection and DeclareEndpointAuthority.
        /// Only 'AWS-ACM' uses it, and that is also one of the two targets that set the second,
        /// otherwise null, prefix string ("aws-acm-arn").
        /// </summary>
        private static readonly PluginCapability[] TestedAndEndpointDeclaring = Core(
            PluginCapability.TestConnection,
            PluginCapability.DeclareEndpointAuthority);

        /// <summary>
        /// Campos opcionales de ejecución (local o por SSH) compartidos por los
        /// destinos del bloque 'filereload'.
        /// </summary>
        private static readonly FieldSpec[] RemoteExecutionFields =
        {
            Text("configTestCommand", "Comando de validación de configuración", false,
                new[] { "ConfigTestCommand" }, new[] { "ConfigTestCommand" },
                "vacío = el del producto (apachectl configtest / nginx -t); 'none' lo desactiva en el preflight y antes del reload"),
            Text("executionMode", "Modo de ejecución", false,
                new[] { "ExecutionMode" }, new[] { "ExecutionMode" },
                "Local (por omisión, el Satellite corre en el servidor) o Ssh"),
            Host("managementHost", "Host de administración (SSH)", false,
                new[] { "ManagementHost" }, new[] { "ManagementHost" },
                "sólo en modo Ssh; puede no ser el mismo host que sirve el TLS"),
            Port("managementPort", "Puerto de administración (SSH)", false,
                new[] { "ManagementPort" }, new[] { "ManagementPort" },
                "22 si se deja vacío"),
            Text("sshUsername", "Usuario SSH", false,
                new[] { "SshUsername" }, new[] { "SshUsername" },
                "root, o una cuenta con sudo; en mínimo privilegio, la cuenta dedicada"),
            Text("sshHostKeyFingerprint", "Huella SHA-256 de la clave de host", false,
                new[] { "SshHostKeyFingerprint" }, new[] { "SshHostKeyFingerprint" },
                "SHA256:… tal como lo imprime `ssh-keyscan -t ed25519 HOST | ssh-keygen -lf -`"),
            Text("privilegeMode", "Elevación", false,
                new[] { "PrivilegeMode" }, new[] { "PrivilegeMode" },
                "vacío = automática (root no eleva, el resto usa sudo -S); Sudo; None para mínimo privilegio"),
        };

        /// <summary>
        /// All three credentials are optional and have an empty storage array, so they are named
        /// only under vault keys. The private key goes through Multi with asLines set to false, so
        /// it is one multi-line value and not a list. FileReloadPair and the 'HAProxy' target each
        /// call ToArray on it, which gives each manifest its own array over the same FieldSpec
        /// objects.
        /// </summary>
        private static readonly FieldSpec[] RemoteExecutionCredentials =
        {
            Secret("sshPassword", "Contraseña SSH", false, Array.Empty<string>(), new[] { "SshPassword" },
                "también es la que se le pasa a sudo -S por entrada estándar"),
            Multi("sshPrivateKeyPem", "Llave privada SSH (PEM)", false, Array.Empty<string>(), new[] { "SshPrivateKeyPem" }, false),
            Secret("sshPrivateKeyPassphrase", "Passphrase de la llave", false, Array.Empty<string>(), new[] { "SshPrivateKeyPassphrase" }),
        };

        /// <summary>
        /// Added last, after the remote execution fields, and only when FileReloadPair gets
        /// canProvisionEndpoint true. In this catalog that happens only for 'Apache'.
        /// </summary>
        private static readonly FieldSpec ProvisionEndpointField = Text("provisionEndpoint", "Aprovisionar el endpoint TLS si no existe", false,
            new[] { "ProvisionEndpoint" }, new[] { "ProvisionEndpoint" },
            "vacío = no. 'true' autoriza al plugin a habilitar mod_ssl y crear el vhost 443 de este nombre cuando el servidor no lo tiene; si ya lo tiene, sólo cambia certificado y llave");

        /// <summary>
        /// Added, together with KeyDirectoryField, right after chainPath and only when
        /// canonicalPaths is true. In that mode certPath and keyPath become optional, and the
        /// directory is what fills an empty path.
        /// </summary>
        private static readonly FieldSpec CertDirectoryField = Path("certDirectory", "Directorio de certificados (opcional)", false,
            new[] { "CertDirectory" }, new[] { "CertDirectory" },
            "vacío = /etc/orbit/certs. Sólo se usa si la ruta del certificado quedó vacía");

        /// <summary>
        /// Pairs with CertDirectoryField and follows the same rule: optional, and present only for
        /// canonicalPaths targets.
        /// </summary>
        private static readonly FieldSpec KeyDirectoryField = Path("keyDirectory", "Directorio de llaves privadas (opcional)", false,
            new[] { "KeyDirectory" }, new[] { "KeyDirectory" },
            "vacío = /etc/orbit/private. Sólo se usa si la ruta de la llave quedó vacía");

        /// <summary>
        /// Huella SHA-256 obligatoria de la clave de host, compartida por Cisco ASA e IOS.
        /// </summary>
        private static readonly FieldSpec CiscoHostKeyFingerprintField = Text("hostKeyFingerprint", "Huella SHA-256 de la clave de host", true,
            new[] { "HostKeyFingerprint" }, new[] { "HostKeyFingerprint" },
            "SHA256:… del propio aparato (`show crypto key mypubkey rsa`) o de `ssh-keyscan -t rsa,ecdsa,ed25519 HOST | ssh-keygen -lf -` desde una red en la que confíes");

        /// <summary>
        /// Each helper passes its arguments through unchanged and fixes only the FieldKind. Every
        /// helper but Multi passes false for the as-lines flag. Help defaults to null, so a field
        /// built without it carries no help text.
        /// </summary>
        private static FieldSpec Text(string key, string label, bool required, string[] storage, string[] vault, string help = null)
            => new FieldSpec(key, label, FieldKind.Text, required, storage, vault, false, help);

        private static FieldSpec Path(string key, string label, bool required, string[] storage, string[] vault, string help = null)
            => new FieldSpec(key, label, FieldKind.Path, required, storage, vault, false, help);

        private static FieldSpec Host(string key, string label, bool required, string[] storage, string[] vault, string help = null)
            => new FieldSpec(key, label, FieldKind.Host, required, storage, vault, false, help);

        private static FieldSpec Port(string key, string label, bool required, string[] storage, string[] vault, string help = null)
            => new FieldSpec(key, label, FieldKind.Port, required, storage, vault, false, help);

        private static FieldSpec Secret(string key, string label, bool required, string[] storage, string[] vault, string help = null)
            => new FieldSpec(key, label, FieldKind.Secret, required, storage, vault, false, help);

        /// <summary>
        /// The only helper that exposes the as-lines flag. 'Generic' and 'Exchange' set it to true
        /// for one-entry-per-line fields, while the SSH private key and the 'Kubernetes' CA PEM set
        /// it to false. Because asLines comes before help, a caller that names asLines must still
        /// keep it in its own position to pass help positionally, as the 'Exchange' services field
        /// does.
        /// </summary>
        private static FieldSpec Multi(string key, string label, bool required, string[] storage, string[] vault, bool asLines, string help = null)
            => new FieldSpec(key, label, FieldKind.MultiLine, required, storage, vault, asLines, help);

        /// <summary>
        /// Used only for the optional management certificate thumbprint of 'F5-BIGIP', 'NetScaler'
        /// and 'PaloAlto', under the ManagementCertThumbprint storage and vault key.
        /// </summary>
        private static FieldSpec Thumb(string key, string label, bool required, string[] storage, string[] vault, string help = null)
            => new FieldSpec(key, label, FieldKind.Thumbprint, required, storage, vault, false, help);

        /// <summary>
        /// Puts the core entries first and the extras after them, in argument order. For example,
        /// Core(TestConnection) yields InstallCertificate, ValidateInstallation, Rollback,
        /// TestConnection. Static initializers run in textual order, so every field that calls this
        /// must stay below InstallerCore. Moved above it, InstallerCore would still be null and
        /// Concat would throw while the type initializes.
        /// </summary>
        private static PluginCapability[] Core(params PluginCapability[] extra)
            => InstallerCore.Concat(extra).ToArray();

        // Apache y Nginx comparten la misma forma de configuración y el mismo contrato
        // de verificación y rollback; cambia el código, el nombre y el prefijo del vault.
        private static TargetTypeManifest FileReloadPair(string code, string displayName, string vaultPrefix,
            bool canProvisionEndpoint = false, bool canonicalPaths = false)
        {
            // The order of the Add calls sets the field order of the manifest. With canonicalPaths
            // false, certPath and keyPath are required and have no help text. With it true, both
            // are optional and explain the product-chosen file name. chainPath is optional in both
            // modes.
            var fields = new List<FieldSpec>
            {
                Path("certPath", "Ruta del certificado", !canonicalPaths, new[] { "CertPath" }, new[] { "CertPath" },
                    canonicalPaths ? "vacío = lo elige el producto: <directorio>/<nombre del certificado>.pem, con la cadena adentro" : null),
                Path("keyPath", "Ruta de la llave", !canonicalPaths, new[] { "KeyPath" }, new[] { "KeyPath" },
                    canonicalPaths ? "vacío = lo elige el producto: <directorio>/<nombre del certificado>.key" : null),
                Path("chainPath", "Ruta del chain (opcional)", false, new[] { "ChainPath" }, new[] { "ChainPath" }),
            };
            // For 'Apache' (canonicalPaths true) the list so far becomes certPath, keyPath,
            // chainPath, certDirectory, keyDirectory. 'Nginx' skips this step and keeps three
            // entries.
            if (canonicalPaths)
            {
                fields.Add(CertDirectoryField);
                fields.Add(KeyDirectoryField);
            }
            // The reload command is required in both modes. Its help shows a sample command and
            // only suggests a value.
            fields.Add(Text("reloadCommand", "Comando de recarga", true, new[] { "ReloadCommand" }, new[] { "ReloadCommand" },
                "p.ej. systemctl reload nginx"));
            // Unlike the other fields, the webroot has a storage key but an empty vault array.
            // 'IIS' and 'HAProxy' declare their webroot fields the same way.
            fields.Add(Path("webrootPath", "Webroot (para validación http-01)", false,
                new[] { "WebrootPath" }, Array.Empty<string>(),
                "p.ej. /var/www/html"));
            // Appends the seven shared execution fields, from configTestCommand to privilegeMode,
            // in their declared order.
            fields.AddRange(RemoteExecutionFields);
            // Worked count: 'Apache' ends with 3 + 2 + 1 + 1 + 7 + 1 = 15 fields and 'Nginx' with
            // 3 + 1 + 1 + 7 = 12. The provisioning field is the only difference at the end.
            if (canProvisionEndpoint)
                fields.Add(ProvisionEndpointField);

            // Both targets get Local and Ssh connection methods, no fixed ports, the
            // eight-capability set, the single "Pem" format, the caller's vault prefix, a null
            // second prefix and both OS tags. The permissions and rollback texts gain an extra
            // sentence only when canProvisionEndpoint is true. The verification text is the same
            // for both targets.
            return new TargetTypeManifest(code, displayName,
                new[] { ConnectionMethod.Local, ConnectionMethod.Ssh },
                fields,
                RemoteExecutionCredentials.ToArray(),
                Array.Empty<int>(),
                TestedVerifiableDisposableAndDiscoverable,
                new[] { Pem },
                vaultPrefix,
                null,
                new[] { Linux, Windows },
                "Escritura en las rutas de certificado, llave y chain, y permiso para ejecutar el comando de recarga. En modo Ssh: una cuenta con sudo (contraseña por sudo -S desde el vault), o una cuenta dedicada dueña del directorio de certificados y sin sudo en absoluto."
                    + (canProvisionEndpoint ? " Con el aprovisionamiento del endpoint encendido hace falta ADEMÁS escritura en /etc/apache2/sites-available y permiso para a2enmod/a2ensite: la vía de mínimo privilegio no alcanza para eso." : string.Empty),
                "Config test del producto (apachectl configtest / nginx -t) DOS veces: en el preflight, con el destino intacto —si falla, se aborta sin respaldo ni instalación ni cuarentena—, y otra vez antes del reload, donde su fracaso impide la recarga. En el preflight no se juzga a un destino que todavía no tiene su certificado en disco. Después, handshake TLS contra hostname:puerto y comparación de la huella SHA-256 servida.",
                "Restaura los sidecars .clmbak de las rutas respaldadas y vuelve a ejecutar el comando de recarga; IsRollbackStateRestoredAsync compara la huella del archivo en disco."
                    + (canProvisionEndpoint ? " Si este despliegue aprovisionó el endpoint, además desactiva y borra el vhost que creó y apaga mod_ssl SÓLO si lo había encendido él." : string.Empty));
        }

        /// <summary>
        /// Built once when the type initializes, which needs every shared field above it to be
        /// assigned already. It lists 14 plugins holding 17 target types. 'iis', 'filereload' and
        /// 'generic' are LabVerified and the rest are DesignComplete. Each target code is unique
        /// even when case is ignored, which FindTargetType relies on. The int array holds 443, 22
        /// or 830 for API and SSH targets and is empty elsewhere. The second prefix string is set
        /// only for 'AWS-ACM' and 'DigitalOcean'. The 'HAProxy' bundlePath maps one field onto both
        /// the CertPath and KeyPath keys.
        /// </summary>
        public static IReadOnlyList<PluginManifest> All { get; } = new[]
        {
            new PluginManifest("iis", "IIS", PluginMaturity.LabVerified, new[]
            {
                new TargetTypeManifest("IIS", "Microsoft IIS",
                    new[] { ConnectionMethod.Local },
                    new[]
                    {
                        Path("webrootPath", "Webroot (para validación http-01)", false,
                            new[] { "WebrootPath" }, Array.Empty<string>(),
                            "p.ej. C:\\inetpub\\wwwroot"),
                    },
                    Array.Empty<FieldSpec>(),
                    Array.Empty<int>(),
                    TestedVerifiableAndDiscoverable,
                    new[] { Pkcs12 },
                    null,
                    null,
                    new[] { Windows },
                    "Administrador local: importar al almacén de máquina y editar los bindings HTTPS del sitio. Enumerar sólo requiere leer la configuración.",
                    "Handshake TLS contra hostname:puerto más la huella del binding leída del almacén.",
                    "Re-enlaza el thumbprint anterior del binding; IsRollbackStateRestoredAsync confirma el estado local además del handshake."),
            }),

            new PluginManifest("filereload", "Apache / Nginx / HAProxy", PluginMaturity.LabVerified, new[]
            {
                FileReloadPair("Apache", "Apache HTTP Server", "apache-conn",
                    canProvisionEndpoint: true, canonicalPaths: true),
                FileReloadPair("Nginx", "Nginx", "nginx-conn"),
                // HAProxy opera con un único bundle PEM (cert+chain+llave) y no tiene
                // config test por omisión.
                new TargetTypeManifest("HAProxy", "HAProxy",
                    new[] { ConnectionMethod.Local, ConnectionMethod.Ssh },
                    new[]
                    {
                        Path("bundlePath", "Ruta del bundle PEM", true,
                            new[] { "CertPath", "KeyPath" }, new[] { "CertPath", "KeyPath" },
                            "PEM único cert+chain+llave"),
                        Text("reloadCommand", "Comando de recarga", true, new[] { "ReloadCommand" }, new[] { "ReloadCommand" },
                            "p.ej. systemctl reload haproxy"),
                        Path("webrootPath", "Webroot (para validación http-01)", false,
                            new[] { "WebrootPath" }, Array.Empty<string>(),
                            "p.ej. /var/www/html"),
                    }.Concat(RemoteExecutionFields).ToArray(),
                    RemoteExecutionCredentials.ToArray(),
                    Array.Empty<int>(),
                    TestedVerifiableAndDisposable,
                    new[] { Pem },
                    "haproxy-conn",
                    null,
                    new[] { Linux, Windows },
                    "Escritura en la ruta del bundle y permiso para ejecutar el comando de recarga. En modo Ssh: una cuenta con sudo, o una cuenta dedicada dueña del bundle y sin sudo.",
                    "Sin config test por omisión (haproxy -c necesita la ruta del haproxy.cfg, que el destino no declara): se declara por campo o no se valida. Declarado, corre en el preflight —con el destino intacto— y otra vez antes del reload. Handshake TLS contra hostname:puerto y comparación de la huella SHA-256 servida.",
                    "Restaura el sidecar .clmbak del bundle y vuelve a ejecutar el comando de recarga."),
            }),

            new PluginManifest("f5", "F5 BIG-IP", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("F5-BIGIP", "F5 BIG-IP",
                    new[] { ConnectionMethod.HttpsApi },
                    new[]
                    {
                        Host("host", "Host de gestión", true, new[] { "Host" }, new[] { "Host" }, "Interfaz de gestión (iControl REST)"),
                        Text("partition", "Partition", true, new[] { "Partition" }, new[] { "Partition" }, "p.ej. Common"),
                        Thumb("thumbprint", "Huella SHA-256 del certificado de gestión (opcional)", false,
                            new[] { "ManagementCertThumbprint" }, new[] { "ManagementCertThumbprint" }),
                    },
                    new[]
                    {
                        Text("username", "Usuario", true, Array.Empty<string>(), new[] { "Username" }),
                        Secret("password", "Contraseña", true, Array.Empty<string>(), new[] { "Password" }),
                    },
                    new[] { 443 },
                    Tested,
                    new[] { Pem },
                    "f5-conn",
                    null,
                    new[] { Linux, Windows },
                    "Usuario de iControl REST con permiso sobre la partition indicada.",
                    "Handshake TLS contra el virtual server y comparación de la huella servida.",
                    "Reasigna al client SSL profile el objeto cert/key anterior codificado en el BackupReference."),
            }),

            new PluginManifest("netscaler", "Citrix NetScaler", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("NetScaler", "Citrix NetScaler",
                    new[] { ConnectionMethod.HttpsApi },
                    new[]
                    {
                        Host("host", "Host de gestión", true, new[] { "Host" }, new[] { "Host" }, "NSIP"),
                        Thumb("thumbprint", "Huella SHA-256 del certificado de gestión (opcional)", false,
                            new[] { "ManagementCertThumbprint" }, new[] { "ManagementCertThumbprint" }),
                    },
                    new[]
                    {
                        Text("username", "Usuario", true, Array.Empty<string>(), new[] { "Username" }),
                        Secret("password", "Contraseña", true, Array.Empty<string>(), new[] { "Password" }),
                    },
                    new[] { 443 },
                    Tested,
                    new[] { Pem },
                    "netscaler-conn",
                    null,
                    new[] { Linux, Windows },
                    "Usuario NITRO con permiso para subir archivos y actualizar el sslcertkey.",
                    "Handshake TLS contra el vserver y comparación de la huella servida.",
                    "Vuelve a enlazar el par de archivos anterior registrado en el BackupReference."),
            }),

            // ── Cisco ASA / IOS (SSH-only, huella SHA-256 obligatoria) ────────────────
            new PluginManifest("cisco", "Cisco ASA / IOS", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("Cisco-ASA", "Cisco ASA",
                    new[] { ConnectionMethod.Ssh },
                    new[]
                    {
                        Host("host", "Host de gestión", true, new[] { "Host" }, new[] { "Host" }, "SSH"),
                        CiscoHostKeyFingerprintField,
                    },
                    new[]
                    {
                        Text("username", "Usuario", true, Array.Empty<string>(), new[] { "Username" }),
                        Secret("password", "Contraseña", true, Array.Empty<string>(), new[] { "Password" }),
                        Secret("enablePassword", "Contraseña de enable (opcional)", false,
                            Array.Empty<string>(), new[] { "EnablePassword" }),
                    },
                    new[] { 22 }, Tested,
                    new[] { Pkcs12 },
                    "cisco-conn",
                    null,
                    new[] { Linux, Windows },
                    "Usuario con acceso a enable y a configure terminal.",
                    "Handshake TLS contra el endpoint del aparato y comparación de la huella servida.",
                    "Reasigna el trustpoint anterior registrado en el BackupReference."),
                new TargetTypeManifest("Cisco-IOS", "Cisco IOS",
                    new[] { ConnectionMethod.Ssh },
                    new[]
                    {
                        Host("host", "Host de gestión", true, new[] { "Host" }, new[] { "Host" }, "NETCONF"),
                        CiscoHostKeyFingerprintField,
                    },
                    new[]
                    {
                        Text("username", "Usuario", true, Array.Empty<string>(), new[] { "Username" }),
                        Secret("password", "Contraseña", true, Array.Empty<string>(), new[] { "Password" }),
                    },
                    new[] { 830 }, Tested,
                    new[] { Pkcs12 },
                    "cisco-ios-conn",
                    null,
                    new[] { Linux, Windows },
                    "Usuario NETCONF con permiso de configuración.",
                    "Handshake TLS contra el endpoint del aparato y comparación de la huella servida.",
                    "Reasigna el trustpoint anterior registrado en el BackupReference."),
            }),

            new PluginManifest("tomcat", "Apache Tomcat", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("Tomcat", "Apache Tomcat",
                    new[] { ConnectionMethod.Local },
                    new[]
                    {
                        Path("keystorePath", "Ruta del keystore", true, new[] { "KeystorePath" }, new[] { "KeystorePath" }, "PKCS12"),
                        Text("reloadCommand", "Comando de recarga", true, new[] { "ReloadCommand" }, new[] { "ReloadCommand" },
                            "p.ej. systemctl restart tomcat"),
                    },
                    new[]
                    {
                        Secret("keystorePassword", "Contraseña del keystore", true, Array.Empty<string>(), new[] { "KeystorePassword" }),
                    },
                    Array.Empty<int>(),
                    Tested,
                    new[] { Pkcs12 },
                    "tomcat-conn",
                    null,
                    new[] { Linux, Windows },
                    "Escritura en el keystore y permiso para ejecutar el comando de recarga.",
                    "Handshake TLS contra hostname:puerto y comparación de la huella servida.",
                    "Restaura el keystore respaldado y vuelve a ejecutar el comando de recarga."),
            }),

            new PluginManifest("generic", "Genérico (script/API)", PluginMaturity.LabVerified, new[]
            {
                new TargetTypeManifest("Generic", "Genérico (script/API)",
                    new[] { ConnectionMethod.Local },
                    new[]
                    {
                        Path("command", "Comando", true, new[] { "Command" }, new[] { "Command" },
                            "p.ej. /opt/deploy.sh"),
                        Multi("args", "Argumentos (uno por línea)", false, new[] { "Args" }, new[] { "Args" }, asLines: true),
                        Path("workingDirectory", "Directorio de trabajo (opcional)", false, new[] { "WorkingDirectory" }, new[] { "WorkingDirectory" }),
                    },
                    Array.Empty<FieldSpec>(),
                    Array.Empty<int>(),
                    Tested,
                    new[] { Pem },
                    "generic-conn",
                    null,
                    new[] { Linux, Windows },
                    "Permiso para ejecutar el comando declarado. Es la escotilla de escape: el comando lo fija el operador al dar de alta el destino, NUNCA el SaaS.",
                    "Handshake TLS contra hostname:puerto y comparación de la huella servida.",
                    "Reejecuta el comando declarado con el material anterior escrito en archivos temporales."),
            }),

            // ── Microsoft SQL Server ──────────────────────────────────────────────────
            new PluginManifest("sqlserver", "Microsoft SQL Server", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("SqlServer", "Microsoft SQL Server",
                    new[] { ConnectionMethod.Local },
                    new[]
                    {
                        Text("instanceRegistryKey", "Clave de registro de la instancia", true,
                            new[] { "InstanceRegistryKey" }, new[] { "InstanceRegistryKey" }, "p.ej. MSSQL15.MSSQLSERVER"),
                        Text("serviceName", "Nombre del servicio Windows", true,
                            new[] { "ServiceName" }, new[] { "ServiceName" }, "p.ej. MSSQLSERVER"),
                    },
                    Array.Empty<FieldSpec>(),
                    Array.Empty<int>(),
                    Tested,
                    new[] { Pkcs12 },
                    "sqlserver-conn",
                    null,
                    new[] { Windows },
                    "Administrador local: escribir el almacén de máquina, la clave de registro de la instancia y reiniciar el servicio.",
                    "Handshake TLS contra el puerto de la instancia (1433 por defecto) y comparación de la huella servida.",
                    "Restaura la huella anterior en la clave de registro y reinicia el servicio."),
            }),

            // ── Microsoft Exchange ────────────────────────────────────────────────────
            new PluginManifest("exchange", "Microsoft Exchange", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("Exchange", "Microsoft Exchange",
                    new[] { ConnectionMethod.Local },
                    new[]
                    {
                        Multi("services", "Servicios (uno por línea)", true, new[] { "Services" }, new[] { "Services" }, asLines: true,
                            "p.ej. IIS, SMTP, IMAP, POP"),
                        Text("snapInLoadCommand", "Comando de carga del snap-in (opcional)", false,
                            new[] { "SnapInLoadCommand" }, new[] { "SnapInLoadCommand" }),
                    },
                    Array.Empty<FieldSpec>(),
                    Array.Empty<int>(),
                    Tested,
                    new[] { Pkcs12 },
                    "exchange-conn",
                    null,
                    new[] { Windows },
                    "Rol de Exchange con permiso para Enable-ExchangeCertificate sobre los servicios indicados.",
                    "Handshake TLS contra el endpoint (443 por defecto) y comparación de la huella servida.",
                    "Rehabilita el certificado anterior sobre los mismos servicios."),
            }),

            // ── AWS Certificate Manager ───────────────────────────────────────────────
            new PluginManifest("awsacm", "AWS Certificate Manager", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("AWS-ACM", "AWS Certificate Manager",
                    new[] { ConnectionMethod.HttpsApi },
                    new[]
                    {
                        Text("region", "Región", true, new[] { "Region" }, new[] { "Region" }, "p.ej. us-east-1"),
                        Text("existingCertificateArn", "ARN de certificado existente (opcional)", false,
                            new[] { "ExistingCertificateArn" }, new[] { "ExistingCertificateArn" }, "re-import in place"),
                        Text("listenerArn", "ARN del listener (opcional)", false,
                            new[] { "ListenerArn" }, new[] { "ListenerArn" }),
                    },
                    new[]
                    {
                        Secret("accessKeyId", "Access Key ID", true, Array.Empty<string>(), new[] { "AccessKeyId" }),
                        Secret("secretAccessKey", "Secret Access Key", true, Array.Empty<string>(), new[] { "SecretAccessKey" }),
                        Secret("sessionToken", "Session Token (opcional)", false, Array.Empty<string>(), new[] { "SessionToken" }),
                    },
                    new[] { 443 }, TestedAndEndpointDeclaring, new[] { Pem },
                    "aws-acm-conn",
                    "aws-acm-arn",
                    new[] { Linux, Windows },
                    "Permisos acm:ImportCertificate y, si se reasocia el listener, elasticloadbalancing.",
                    "Describe el certificado del ARN contra la API de ACM y compara la huella SHA-256. Sin ListenerArn el hostname:puerto del destino NO sirve este certificado.",
                    "Reimporta el ARN anterior registrado en el BackupReference."),
            }),

            // ── DigitalOcean ──────────────────────────────────────────────────────────
            new PluginManifest("digitalocean", "DigitalOcean", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("DigitalOcean", "DigitalOcean",
                    new[] { ConnectionMethod.HttpsApi },
                    new[]
                    {
                        Text("certificateNamePrefix", "Prefijo del nombre del cert (opcional)", false,
                            new[] { "CertificateNamePrefix" }, new[] { "CertificateNamePrefix" }, "nombre = prefijo + huella"),
                    },
                    new[]
                    {
                        Secret("apiToken", "Token de API", true, Array.Empty<string>(), new[] { "ApiToken" }),
                    },
                    new[] { 443 }, Tested,
                    new[] { Pem },
                    "digitalocean-conn",
                    "digitalocean-cert-id",
                    new[] { Linux, Windows },
                    "Token de API con alcance de escritura sobre certificados.",
                    "Handshake TLS contra el endpoint y comparación de la huella servida.",
                    "Reasocia el certificado anterior por id registrado en el BackupReference."),
            }),

            // ── Kubernetes ────────────────────────────────────────────────────────────
            new PluginManifest("kubernetes", "Kubernetes", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("Kubernetes", "Kubernetes (Ingress TLS)",
                    new[] { ConnectionMethod.HttpsApi },
                    new[]
                    {
                        Text("apiServerUrl", "URL del API server", true, new[] { "ApiServerUrl" }, new[] { "ApiServerUrl" }, "p.ej. https://10.0.0.1:6443"),
                        Text("namespace", "Namespace", true, new[] { "Namespace" }, new[] { "Namespace" }),
                        Text("secretName", "Nombre del Secret", true, new[] { "SecretName" }, new[] { "SecretName" },
                            "Secret kubernetes.io/tls que consume el Ingress"),
                        Multi("caCertPem", "CA del API server (PEM, opcional)", false, new[] { "CaCertPem" }, new[] { "CaCertPem" }, asLines: false),
                    },
                    new[]
                    {
                        Secret("token", "Bearer token", true, Array.Empty<string>(), new[] { "Token" }, "Token de la ServiceAccount"),
                    },
                    Array.Empty<int>(),
                    Tested,
                    new[] { Pem },
                    "kubernetes-conn",
                    null,
                    new[] { Linux, Windows },
                    "ServiceAccount con get/update sobre el Secret del namespace indicado.",
                    "Relee el Secret y compara la huella del certificado almacenado.",
                    "Reescribe en el Secret el certificado anterior."),
            }),

            // ── Palo Alto PAN-OS ──────────────────────────────────────────────────────
            new PluginManifest("paloalto", "Palo Alto PAN-OS", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("PaloAlto", "Palo Alto (PAN-OS)",
                    new[] { ConnectionMethod.HttpsApi },
                    new[]
                    {
                        Host("host", "Host de gestión", true, new[] { "Host" }, new[] { "Host" }, "XML API"),
                        Text("vsys", "Vsys (opcional)", false, new[] { "Vsys" }, new[] { "Vsys" }, "default vsys1"),
                        Text("sslTlsProfile", "Perfil SSL/TLS Service (opcional)", false,
                            new[] { "SslTlsProfile" }, new[] { "SslTlsProfile" }),
                        Thumb("thumbprint", "Huella SHA-256 del certificado de gestión (opcional)", false,
                            new[] { "ManagementCertThumbprint" }, new[] { "ManagementCertThumbprint" }),
                    },
                    new[]
                    {
                        Secret("apiKey", "API key", true, Array.Empty<string>(), new[] { "ApiKey" }),
                    },
                    new[] { 443 }, Tested,
                    new[] { Pem },
                    "paloalto-conn",
                    null,
                    new[] { Linux, Windows },
                    "API key con permiso para importar certificados y commitear la configuración.",
                    "Handshake TLS contra el endpoint publicado y comparación de la huella servida.",
                    "Reenlaza al perfil SSL/TLS el certificado anterior registrado en el BackupReference."),
            }),

            // ── Oracle (Wallet) ───────────────────────────────────────────────────────
            new PluginManifest("oracle", "Oracle (Wallet)", PluginMaturity.DesignComplete, new[]
            {
                new TargetTypeManifest("Oracle", "Oracle HTTP Server (Wallet)",
                    new[] { ConnectionMethod.Local },
                    new[]
                    {
                        Path("walletPath", "Ruta del wallet", true, new[] { "WalletPath" }, new[] { "WalletPath" }, "Directorio con cwallet.sso / ewallet.p12"),
                        Text("walletPasswordRef", "Referencia de vault de la contraseña (opcional)", false, new[] { "WalletPasswordRef" }, new[] { "WalletPasswordRef" }),
                        Text("reloadCommand", "Comando de recarga", true, new[] { "ReloadCommand" }, new[] { "ReloadCommand" }),
                    },
                    Array.Empty<FieldSpec>(),
                    Array.Empty<int>(),
                    Tested,
                    new[] { Pkcs12 },
                    "oracle-conn",
                    null,
                    new[] { Linux, Windows },
                    "Escritura en el directorio del wallet y permiso para ejecutar el comando de recarga.",
                    "Handshake TLS contra hostname:puerto y comparación de la huella servida.",
                    "Restaura el sidecar .clmbak del wallet y vuelve a ejecutar el comando de recarga."),
            }),
        };

        /// <summary>
        /// Flattened in plugin order and then in each plugin's own target order, once, at type
        /// initialization. It must stay below All: if it were declared first, SelectMany would
        /// receive null and the type initializer would throw.
        /// </summary>
        public static IReadOnlyList<TargetTypeManifest> AllTargetTypes { get; } =
            All.SelectMany(p => p.TargetTypes).ToArray();

        /// <summary>
        /// Returns the owning plugin id together with the target manifest as a nullable tuple. For
        /// example, "apache" matches the target coded 'Apache' and yields ("filereload", that
        /// manifest), and "cisco-ios" yields ("cisco", the 'Cisco-IOS' manifest). A null, empty or
        /// unknown code matches nothing and returns null.
        /// </summary>
        public static (string PluginId, TargetTypeManifest Target)? FindTargetType(string code)
        {
            // Scans All rather than AllTargetTypes so that the owning plugin's id is at hand on a
            // match. The scan is linear over 17 targets, and the first case-insensitive ordinal
            // match wins, so two codes that differ only in case would resolve to the earlier
            // plugin.
            foreach (var plugin in All)
                foreach (var target in plugin.TargetTypes)
                    if (string.Equals(target.Code, code, StringComparison.OrdinalIgnoreCase))
                        return (plugin.PluginId, target);
            // Reached only when no target code matches, and callers must handle the null.
            return null;
        }
    }
}
