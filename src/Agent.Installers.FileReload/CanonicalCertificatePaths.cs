using System.Security.Cryptography.X509Certificates;

namespace Agent.Installers.FileReload;

/// <summary>
/// Canoniza la ubicación de los archivos del certificado que escribe el instalador.
///
/// Sin rutas explícitas se usan dos carpetas fijas (<c>/etc/orbit/certs</c> y
/// <c>/etc/orbit/private</c>), o las carpetas que el destino declare. El nombre de los
/// archivos es el nombre del certificado, con extensión.
///
/// Esta clase convierte la configuración del destino en las rutas concretas que se pasan a
/// los comandos.
/// </summary>
public static class CanonicalCertificatePaths
{
    /// <summary>
    /// "Las dos carpetas fijas".
    /// </summary>
    public const string DefaultCertDirectory = "/etc/orbit/certs";
    public const string DefaultKeyDirectory = "/etc/orbit/private";

    private const string WildcardPrefix = "*.";
    private const string WildcardSpelledOut = "wildcard.";

    /// <summary>
    /// Nombre del archivo que le correspondería a este certificado. Sólo se usa cuando el destino
    /// no declaró rutas: el cert y la llave comparten exactamente este nombre y cada
    /// uno cambia únicamente la extensión (<c>.pem</c> / <c>.key</c>). Si el destino declaró
    /// rutas explícitas, se usan tal cual y no hay nada que derivar.
    /// </summary>
    public static string NameFor(string certificatePem)
    {
        // The certificate is only read for its names and is disposed on return.
        using var certificate = X509Certificate2.CreateFromPem(certificatePem);
        return NameFor(certificate);
    }

    public static string NameFor(X509Certificate2 certificate)
    {
        // The first non-blank CN wins, then the first non-blank DNS SAN. Only when both are
        // missing does it throw, so the file name never falls back to a serial number or
        // thumbprint.
        var raw = CommonNameOf(certificate)
            ?? FirstSubjectAlternativeNameOf(certificate)
            ?? throw new InvalidOperationException(
                "El certificado no declara ningún nombre (ni CN ni SAN), así que no hay de dónde " +
                "sacar el nombre del archivo. Declará una ruta explícita para este destino.");

        // Trim de entrada y punto final ANTES del adelgazado de *.: "*.example.com." (FQDN) y
        // "*.example.com" tienen que canonizar al mismo archivo. También se pasa a minúsculas
        // antes del test de caracteres — si no, "*.Example.com" es inalcanzable.
        var name = raw.Trim().TrimEnd('.').ToLowerInvariant();
        // The wildcard prefix has to be rewritten before the character test, because that test
        // rejects '*'. For example, " *.Example.COM. " becomes "*.example.com" and then
        // "wildcard.example.com". A '*' anywhere other than a leading "*." stays in the name and
        // is rejected below.
        if (name.StartsWith(WildcardPrefix, StringComparison.Ordinal))
            name = WildcardSpelledOut + name[WildcardPrefix.Length..];

        // El nombre cae tal cual en la carpeta, sin normalizar: normalizar abriría la colisión
        // de dos nombres distintos que terminan siendo exactamente el mismo archivo. Lo que no
        // sirve como nombre de archivo se rechaza acá, antes de armar cualquier comando.
        if (name.Length == 0
            || !name.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.'))
        {
            // A raw name of "." or "*." also ends here: it trims to empty or to a bare "*".
            throw new InvalidOperationException(
                $"El nombre '{raw}' del certificado no se puede usar como nombre de archivo: sólo se " +
                "admiten letras, dígitos, puntos y guiones, con el comodín únicamente como prefijo " +
                "'*.'. No se sanea porque dos nombres distintos podrían terminar en el mismo archivo.");
        }

        return name;
    }

    private static string? CommonNameOf(X509Certificate2 certificate) =>
        certificate.SubjectName.EnumerateRelativeDistinguishedNames(reversed: true)
            .Where(rdn => !rdn.HasMultipleElements && rdn.GetSingleElementType().Value == "2.5.4.3")
            .Select(rdn => rdn.GetSingleElementValue())
            .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Only DNS-type SAN entries count; IP, email and URI alternative names never name the file.
    /// </summary>
    private static string? FirstSubjectAlternativeNameOf(X509Certificate2 certificate) =>
        certificate.Extensions
            .OfType<X509SubjectAlternativeNameExtension>()
            .SelectMany(ext => ext.EnumerateDnsNames())
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name));

    /// <summary>
    /// <list type="bullet">
    /// <item>Declaró rutas explícitas (cert y key) ⇒ se respetan. El canónico
    /// sólo manda cuando <b>no</b> se declaró la ruta.</item>
    /// <item>Si declaró el cert sin la key (o la key sin el cert) ⇒ error: media configuración
    /// termina con el cert en un lado y la llave en otro.
    /// <see cref="FileReloadConnection.UsesCanonicalPaths"/> no puede decidirlo porque mira sólo
    /// el cert.</item>
    /// <item>Canónico ⇒ cert y llave en sus carpetas, con <paramref name="canonicalName"/> como
    /// nombre y sin cadena.</item>
    /// </list>
    /// </summary>
    public static CertificateFileSet Resolve(FileReloadConnection connection, string canonicalName)
    {
        if (!connection.UsesCanonicalPaths)
        {
            if (string.IsNullOrWhiteSpace(connection.KeyPath))
                throw new InvalidOperationException(
                    "El destino declara certPath pero no keyPath. Media configuración termina con el " +
                    "certificado en un lado y la llave en otro: declará los dos, o dejá los dos " +
                    "vacíos para que los elija el producto.");

            return new CertificateFileSet(connection.CertPath!, connection.KeyPath, connection.ChainPath, IsCanonical: false);
        }

        // A keyPath declared without a certPath is an error rather than being ignored, which
        // matches the check in the other branch.
        if (!string.IsNullOrWhiteSpace(connection.KeyPath))
            throw new InvalidOperationException(
                "El destino declara keyPath pero no certPath. Media configuración termina con la " +
                "llave en un lado y el certificado en otro: declará los dos, o dejá los dos vacíos " +
                "para que los elija el producto.");

        if (string.IsNullOrWhiteSpace(canonicalName))
            throw new InvalidOperationException(
                "El nombre canónico llegó vacío: sin él, el archivo se escribiría con la extensión " +
                "pelada y ningún nombre. NameFor ya rechaza un certificado sin nombre; algo llamó a " +
                "Resolve sin pasar por ahí.");

        // A declared folder is trimmed of spaces and trailing slashes, so " /srv/tls/ " gives
        // "/srv/tls/name.pem". A declared "/" trims to empty, which still yields "/name.pem".
        var certDirectory = Directory(connection.CertDirectory, DefaultCertDirectory);
        var keyDirectory = Directory(connection.KeyDirectory, DefaultKeyDirectory);

        // For "wildcard.example.com" with no declared folders, this gives
        // "/etc/orbit/certs/wildcard.example.com.pem" and
        // "/etc/orbit/private/wildcard.example.com.key". The chain is never written in canonical
        // mode.
        return new CertificateFileSet(
            CertPath: $"{certDirectory}/{canonicalName}.pem",
            KeyPath: $"{keyDirectory}/{canonicalName}.key",
            ChainPath: null,
            IsCanonical: true);
    }

    private static string Directory(string? declared, string fallback) =>
        string.IsNullOrWhiteSpace(declared) ? fallback : declared.Trim().TrimEnd('/');
}

/// <summary>
/// Los tres archivos del certificado, resueltos: las rutas que el instalador
/// le pasa a los comandos. Cuando <see cref="IsCanonical"/> es <c>false</c> son las
/// que declaró el destino.
/// </summary>
public sealed record CertificateFileSet(string CertPath, string KeyPath, string? ChainPath, bool IsCanonical);
