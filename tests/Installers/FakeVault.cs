using System.Text;
using ControlPlane.Core.Contracts;

// Agent.Installers encloses both Agent.Installers.Tests and Agent.Installers.AwsAcm.Tests, so the
// installer tests of every folder find this one fake without a using.
namespace Agent.Installers;

/// <summary>
/// In-memory IPluginVault: the lease reads Secrets as UTF-8 and, like the agent's store, throws
/// KeyNotFoundException for a missing entry; the state entry is a single string.
/// </summary>
public sealed class FakeVault : IPluginVault, ISecretLease, ITargetStateEntry
{
    public Dictionary<string, byte[]> Secrets { get; } = new();
    public string? StateValue { get; private set; }
    public ISecretLease Lease => this;
    public ITargetStateEntry State => this;

    public Task<string> ReadAsync(string secretRef, CancellationToken ct) =>
        Secrets.TryGetValue(secretRef, out var value)
            ? Task.FromResult(Encoding.UTF8.GetString(value))
            : throw new KeyNotFoundException(secretRef);

    public Task<string?> TryReadAsync(CancellationToken ct) => Task.FromResult(StateValue);

    public Task WriteAsync(string value, CancellationToken ct) { StateValue = value; return Task.CompletedTask; }

    /// <summary>Stores a string secret, e.g. a private key PEM or a connection JSON.</summary>
    public FakeVault With(string key, string value) { Secrets[key] = Encoding.UTF8.GetBytes(value); return this; }
}
