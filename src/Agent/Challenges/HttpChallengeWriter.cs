using System.Text;
using System.Text.RegularExpressions;

namespace Agent.Challenges;

/// <summary>
/// Writes <c>{webroot}/.well-known/acme-challenge/{token}</c> with the key authorization as its body.
/// The token must be base64url characters only (RFC 8555 §8.3), so it cannot name a path outside
/// the challenge folder.
/// </summary>
public sealed partial class HttpChallengeWriter : IHttpChallengeWriter
{
    [GeneratedRegex("^[A-Za-z0-9_-]+$")]
    private static partial Regex Base64Url();

    public async Task PublishAsync(string webrootPath, string token, string keyAuthorization, CancellationToken ct)
    {
        var path = ChallengePath(webrootPath, token);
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
        if (token is null || !Base64Url().IsMatch(token))
            throw new ArgumentException("El token del challenge sólo admite caracteres base64url.", nameof(token));
        return Path.Combine(webrootPath, ".well-known", "acme-challenge", token);
    }
}
