namespace Agent.Challenges;

/// <summary>Publishes and removes ACME http-01 challenge files under a webroot.</summary>
public interface IHttpChallengeWriter
{
    Task PublishAsync(string webrootPath, string token, string keyAuthorization, CancellationToken ct);
    Task RemoveAsync(string webrootPath, string token, CancellationToken ct);
}
