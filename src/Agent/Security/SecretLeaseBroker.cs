/*
 * Limits a plugin's vault access to the operation in progress. Open creates a lease for one target
 * and makes it current through an AsyncLocal, so code running in that async flow sees it.
 * Disposing the returned handle closes the lease and restores the lease that was current before,
 * so nested opens unwind in reverse order. Plugins hold an IPluginVault from For, which looks up
 * the current lease on every access and refuses it when no lease is open or the lease belongs to
 * another plugin. Within a lease, reads reach only the target's connection key or a granted
 * reference, and state reads and writes reach only the target's state key.
 */
using System.Collections.Concurrent;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Plugins;

namespace Agent.Security;

/// <summary>
/// Abre un lease cuando empieza una operación y entrega al ejecutor un vault
/// atado a ese alcance. Lo que el plugin no pida durante ese tiempo no lo alcanza.
/// </summary>
public sealed class SecretLeaseBroker
{
    private readonly ISecretStore _vault;
    /// <summary>
    /// Open is synchronous, so assigning the value changes the caller's execution context; awaits
    /// and tasks started afterward inherit the lease.
    /// </summary>
    private readonly AsyncLocal<VaultSecretLease?> _current = new();

    public SecretLeaseBroker(ISecretStore vault) => _vault = vault;

    public SecretLeaseHandle Open(string targetType, string targetName, string operation, string? grantedRef = null)
    {
        // An unknown target type yields a lease without a manifest: only grantedRef can be read,
        // and state access throws.
        var resolved = PluginManifestCatalog.FindTargetType(targetType);
        var scope = new SecretLeaseScope(resolved?.PluginId ?? string.Empty, targetType, targetName, operation);
        var lease = new VaultSecretLease(_vault, scope, resolved?.Target, grantedRef);
        // The previous lease is kept so Dispose can restore it; if handles are disposed out of
        // order, an outer dispose restores a lease that an inner one already closed, and every
        // later access throws.
        var previous = _current.Value;
        _current.Value = lease;
        return new Handle(this, lease, previous);
    }

    public IPluginVault For(string pluginId)
    {
        // Checked once, when the vault is created; the lease check happens later, at each access.
        if (!PluginManifestCatalog.All.Any(p => string.Equals(p.PluginId, pluginId, StringComparison.Ordinal)))
            throw new ArgumentException(
                $"No hay ningún plugin '{pluginId}' en el manifiesto. El id con el que se registra un " +
                "instalador es el que decide qué leases alcanza: si no está en PluginManifestCatalog, " +
                "no alcanza ninguno.", nameof(pluginId));
        return new PluginVault(this, pluginId);
    }

    /// <summary>
    /// Runs on every Lease or State access, so a PluginVault obtained earlier works only while a
    /// lease for the same plugin is current.
    /// </summary>
    private VaultSecretLease Require(string pluginId)
    {
        var lease = _current.Value;
        if (lease is null)
            throw new SecretLeaseDeniedException(
                $"El plugin '{pluginId}' pidió el vault fuera de una operación: no hay ningún lease " +
                "abierto. Los secretos sólo se alcanzan mientras corre la operación que los necesita.");
        if (!string.Equals(lease.Scope.PluginId, pluginId, StringComparison.Ordinal))
            throw new SecretLeaseDeniedException(
                $"El plugin '{pluginId}' pidió el vault dentro de un lease de '{lease.Scope.PluginId}' " +
                $"(destino {lease.Scope.TargetType}/{lease.Scope.TargetName}). El alcance sale del manifiesto del " +
                "tipo de destino, no de quién lo pida.");
        return lease;
    }

    /// <summary>
    /// La forma concreta del contrato. El ejecutor no ve nada más: ni el
    /// <see cref="ISecretStore"/> del que cuelga, del que no hay constructor
    /// público desde fuera de este ensamblado.
    /// </summary>
    private sealed class PluginVault : IPluginVault
    {
        private readonly SecretLeaseBroker _broker;
        private readonly string _pluginId;

        public PluginVault(SecretLeaseBroker broker, string pluginId)
        {
            _broker = broker;
            _pluginId = pluginId;
        }

        /// <summary>
        /// Both properties return the same lease object through different interfaces.
        /// </summary>
        public ISecretLease Lease => _broker.Require(_pluginId);
        public ITargetStateEntry State => _broker.Require(_pluginId);
    }

    private sealed class Handle : SecretLeaseHandle
    {
        private readonly SecretLeaseBroker _broker;
        private readonly VaultSecretLease _lease;
        private readonly VaultSecretLease? _previous;

        public Handle(SecretLeaseBroker broker, VaultSecretLease lease, VaultSecretLease? previous)
        {
            _broker = broker;
            _lease = lease;
            _previous = previous;
        }

        public override ISecretLease Lease => _lease;

        public override void Dispose()
        {
            // Closing marks the lease object itself, so a reference to the lease kept past this
            // point fails on its next call.
            _lease.Close();
            _broker._current.Value = _previous;
        }
    }

    private sealed class VaultSecretLease : ISecretLease, ITargetStateEntry
    {
        private readonly ISecretStore _vault;
        private readonly SecretLeaseScope _scope;
        private readonly TargetTypeManifest? _target;
        private readonly string? _grantedRef;
        private bool closed;

        public VaultSecretLease(ISecretStore vault, SecretLeaseScope scope,
                                TargetTypeManifest? target, string? grantedRef)
        {
            _vault = vault;
            _scope = scope;
            _target = target;
            _grantedRef = grantedRef;
        }

        public SecretLeaseScope Scope => _scope;

        public void Close() => closed = true;

        public Task<string> ReadAsync(string secretRef, CancellationToken ct)
        {
            EnsureOpen();
            if (!InScope(secretRef))
                throw new SecretLeaseDeniedException(
                    $"El plugin '{_scope.PluginId}' pidió '{secretRef}' durante {_scope.Operation} sobre " +
                    $"{_scope.TargetType}/{_scope.TargetName}, y su lease sólo alcanza {DescribeScope()}.");
            // Stores that support attribution receive the scope with each read and write.
            return _vault is IAttributedSecretStore attributed
                ? attributed.ResolveAsync(secretRef, _scope, ct)
                : _vault.ResolveAsync(secretRef, ct);
        }

        public async Task<string?> TryReadAsync(CancellationToken ct)
        {
            EnsureOpen();
            var key = StateKey();
            // The awaits sit inside the try so that a KeyNotFoundException from either store is
            // caught and reported as no state.
            try
            {
                return _vault is IAttributedSecretStore attributed
                    ? await attributed.ResolveAsync(key, _scope, ct)
                    : await _vault.ResolveAsync(key, ct);
            }
            catch (KeyNotFoundException) { return null; }
        }

        public Task WriteAsync(string value, CancellationToken ct)
        {
            EnsureOpen();
            var key = StateKey();
            return _vault is IAttributedSecretStore attributed
                ? attributed.PutNamedAsync(key, value, _scope, ct)
                : _vault.PutNamedAsync(key, value, ct);
        }

        private void EnsureOpen()
        {
            if (closed)
                throw new SecretLeaseDeniedException(
                    $"El lease de '{_scope.PluginId}' sobre {_scope.TargetType}/{_scope.TargetName} se " +
                    $"cerró al terminar {_scope.Operation}. Guardarse la referencia no guarda el permiso.");
        }

        private bool InScope(string secretRef)
        {
            // Only exact ordinal matches count: the reference granted at open, or the target's
            // connection key. For a prefix p and target name n, that key is "p:n".
            if (_grantedRef is not null && string.Equals(secretRef, _grantedRef, StringComparison.Ordinal))
                return true;
            var own = ConnectionKey();
            return own is not null && string.Equals(secretRef, own, StringComparison.Ordinal);
        }

        private string? ConnectionKey()
        {
            var prefix = _target?.VaultKeyPrefix;
            return prefix is null ? null : prefix + ':' + _scope.TargetName;
        }

        private string StateKey()
        {
            // A target type without a state prefix, including an unknown one, has no state key, so
            // both TryReadAsync and WriteAsync are denied.
            var prefix = _target?.StateKeyPrefix
                ?? throw new SecretLeaseDeniedException(
                    $"El tipo de destino {_scope.TargetType} no declara StateKeyPrefix en su manifiesto: " +
                    "este plugin no tiene ninguna entrada del vault que pueda escribir.");
            return prefix + ':' + _scope.TargetName;
        }

        private string DescribeScope()
        {
            // Used only to list, in the denial message, what the lease can read.
            var alcance = new List<string>();
            var own = ConnectionKey();
            if (own is not null) alcance.Add($"'{own}'");
            if (_grantedRef is not null) alcance.Add("la referencia que trajo el comando firmado");
            return alcance.Count == 0 ? "ninguna clave" : string.Join(" y ", alcance);
        }
    }
}
