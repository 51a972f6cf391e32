using System.Text;
using System.Text.RegularExpressions;

namespace Agent.Challenges;

/// <summary>
/// Writes <c>{webroot}/.well-known/acme-challenge/{token}</c> with the key authorization as its body.
/// The token must be base64url characters only (RFC 8555 §8.3), so it cannot name a path outside
/// the challenge folder; the key authorization must be <c>{token}.{base64url thumbprint}</c>.
/// </summary>
public sealed partial class HttpChallengeWriter : IHttpChallengeWriter
{
    [GeneratedRegex("^[A-Za-z0-9_-]+$")]
    private static partial Regex Base64Url();

    public async Task PublishAsync(string webrootPath, string token, string keyAuthorization, CancellationToken ct)
    {
        var path = ChallengePath(webrootPath, token);
        if (keyAuthorization is null || !keyAuthorization.StartsWith(token + ".", StringComparison.Ordinal) ||
            !Base64Url().IsMatch(keyAuthorization[(token.Length + 1)..]))
            throw new ArgumentException("La autorización de clave no es token.huella en base64url.", nameof(keyAuthorization));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, keyAuthorization, Encoding.ASCII, ct);
    }

    public Task RemoveAsync(string webrootPath, string token, CancellationToken ct)
    {
        // Removing a challenge that is not there is not an error.
        var path = ChallengePath(webrootPath, token);
        if (File.Exists(path)) File.Delete(path);
        return Task.CompletedTask;
    }

    private static string ChallengePath(string webrootPath, string token)
    {
        if (string.IsNullOrWhiteSpace(webrootPath) || !Path.IsPathFullyQualified(webrootPath))
            throw new ArgumentException("El webroot debe ser una ruta absoluta.", nameof(webrootPath));
        if (token is null || !Base64Url().IsMatch(token))
            throw new ArgumentException("El token del challenge sólo admite caracteres base64url.", nameof(token));
        return Path.Combine(webrootPath, ".well-known", "acme-challenge", token);
    }
}
