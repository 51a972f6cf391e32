using Agent.Security;
using ControlPlane.Core.Commands;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Contracts.Models;

namespace Agent.Handlers;

/// Executes a direct deploy: lease secrets locally, preflight, back up,
/// verify the checkpoint, install, reload, verify, and roll back when verification fails.
/// Every lifecycle step becomes an evidence step.
public sealed class DeployCertificateHandler
{
    private readonly IEnumerable<ITargetInstaller> _installers;
    private readonly SecretLeaseBroker _leases;
    private readonly IServedEndpointObserver _endpointObserver;

    public DeployCertificateHandler(IEnumerable<ITargetInstaller> installers,
        SecretLeaseBroker leases, IServedEndpointObserver endpointObserver)
    {
        _installers = installers;
        _leases = leases;
        _endpointObserver = endpointObserver;
    }

    public async Task<AgentCommandResult> HandleAsync(DeployCertificateCommand cmd, CancellationToken ct)
    {
        var installer = _installers.FirstOrDefault(i =>
            string.Equals(i.TargetType, cmd.Binding.TargetType, StringComparison.OrdinalIgnoreCase));
        if (installer is null)
            return AgentCommandResult.Fail(
                $"destino no soportado por este agente: {cmd.Binding.TargetType}");

        SecretLeaseHandle OpenLease(string operation, string? grantedRef = null)
            => _leases.Open(cmd.Binding.TargetType, cmd.Binding.SiteName, operation, grantedRef);

        var steps = new List<AgentStepResult>();

        // 1) Preflight
        DeployPreflight.Result pre;
        try
        {
            using var lease = OpenLease("preflight", cmd.Material.PrivateKeyLocationRef);
            string? keyPem = null;
            try
            {
                // A key read failure is swallowed so Check can report the missing key as a
                // preflight result; cancellation still propagates.
                keyPem = await lease.Lease.ReadAsync(cmd.Material.PrivateKeyLocationRef, ct);
            }
            catch (Exception readEx) when (readEx is not OperationCanceledException)
            {
            }
            pre = DeployPreflight.Check(cmd.Material, cmd.Expected, keyPem, DateTimeOffset.UtcNow);
        }
        catch (Exception preEx)
        {
            // Any other preflight exception, including cancellation, becomes a failed preflight so
            // nothing on the target is touched.
            pre = DeployPreflight.Result.Failed($"failure={preEx.GetType().Name}");
        }
        steps.Add(new AgentStepResult("Preflight", pre.Ok, pre.Detail));
        if (!pre.Ok)
            return AgentCommandResult.Fail($"Preflight failed ({pre.Detail}); nothing was modified on the target.", steps.ToArray());

        // The target's own configuration must pass its own validation before it is touched.
        TargetConfigurationCheck configCheck;
        try
        {
            configCheck = await ValidateTargetConfigurationAsync(installer, cmd, OpenLease, ct);
        }
        catch (Exception configEx) when (configEx is not OperationCanceledException)
        {
            steps.Add(new AgentStepResult("PreflightConfigTest", false, $"could-not-run={configEx.GetType().Name}"));
            // A validator that could not run is recorded but does not block the deploy; only a
            // test that ran and failed does.
            configCheck = TargetConfigurationCheck.NotRun;
        }
        if (configCheck.Ran)
        {
            steps.Add(new AgentStepResult("PreflightConfigTest", configCheck.Ok, configCheck.Detail));
            if (!configCheck.Ok)
                return AgentCommandResult.Fail(
                    $"Preflight config test failed ({configCheck.Detail}); nothing was modified on the target. " +
                    "La configuración del destino no pasa su propia validación y este despliegue todavía no la tocó. " +
                    "Si el fallo es del entorno y no de la configuración —el binario de validación no está en el PATH de la cuenta del Satellite (exit 127), " +
                    "o la configuración incluye archivos que esa cuenta no puede leer (exit 1)— declará 'none' en el comando de validación del destino.",
                    steps.ToArray());
        }

        InstallBackup backup;
        try
        {
            using (OpenLease("backup"))
            {
                // Certificate-scoped installers get the material so the checkpoint can cover this
                // certificate specifically.
                backup = installer is ICertificateScopedCheckpoint scoped
                    ? await scoped.BackupAsync(cmd.Binding, cmd.Material, ct)
                    : await installer.BackupAsync(cmd.Binding, ct);
            }
            steps.Add(new AgentStepResult("Backup", true, backup.PreviousThumbprint));
        }
        catch (Exception backupEx)
        {
            steps.Add(new AgentStepResult("Backup", false, $"failure={backupEx.GetType().Name}"));
            return AgentCommandResult.Fail($"Backup failed ({backupEx.GetType().Name}); deployment was not attempted.", steps.ToArray());
        }

        // The checkpoint must describe what the target serves right now.
        var checkpoint = await VerifyCheckpointAsync(installer, cmd, backup, OpenLease, ct);
        steps.Add(new AgentStepResult("CheckpointVerify", checkpoint.Ok, checkpoint.Detail));
        if (!checkpoint.Ok)
            return AgentCommandResult.Fail(
                $"Checkpoint could not be verified ({checkpoint.Detail}); the target was not modified.",
                steps.ToArray()) with
            {
                BackupReference = backup.BackupReference,
                CheckpointVerified = false
            };

        var endpoints = EndpointsOf(cmd);
        var installedEndpoints = new List<DeployEndpoint>(endpoints.Count);
        try
        {
            // 2) Install on every endpoint of the target.
            foreach (var endpoint in endpoints)
            {
                using (OpenLease("install", cmd.Material.PrivateKeyLocationRef))
                    await installer.InstallAsync(BindingFor(cmd, endpoint), cmd.Material, ct);
                // Recorded only after InstallAsync returns, so an endpoint whose install threw is
                // not counted as unreverted.
                installedEndpoints.Add(endpoint);
            }
            steps.Add(new AgentStepResult("Install", true, endpoints.Count > 1 ? $"endpoints={endpoints.Count}" : null));

            // 3) Reload
            using (OpenLease("reload"))
                await installer.ReloadAsync(cmd.Binding, ct);
            steps.Add(new AgentStepResult("Reload", true, null));

            // 4) Verify
            VerifyResult verify;
            using (OpenLease("verify"))
                verify = await installer.VerifyAsync(cmd.Binding, cmd.Expected, ct);
            steps.Add(new AgentStepResult("Verify", verify.Success, verify.Error));
            // Throwing here routes a failed verify through the same rollback path as an install or
            // reload exception.
            if (!verify.Success) throw new InvalidOperationException(verify.Error ?? "verify failed");

            // 5) What this endpoint is actually serving, facts this machine
            //    observed about itself. Secondary evidence: a failed observation must
            //    not fail a deploy whose install and verify already succeeded.
            var observed = await ObserveEndpointAsync(installer, cmd, steps, OpenLease, ct);
            var coveredNames = await ReportCoveredNamesWithoutTlsAsync(installer, cmd, OpenLease, ct);

            // 6) Only now is the certificate real: everything after Verify commits.
            var commit = await CommitAsync(installer, cmd, backup, OpenLease);
            // A failed commit is recorded as a step but does not turn the deploy into a failure or
            // trigger rollback.
            steps.Add(commit);

            return AgentCommandResult.Ok(steps.ToArray()) with
            {
                BackupReference = backup.BackupReference,
                CheckpointVerified = true,
                ObservedEndpoint = observed,
                // What the family itself says this certificate covers; empty when
                // the family cannot say.
                CoveredNamesWithoutTls = coveredNames
            };
        }
        catch (Exception ex)
        {
            var verified = false;
            var rollbackCompleted = false;
            string reason;
            try
            {
                using (OpenLease("rollback"))
                    await installer.RollbackAsync(cmd.Binding, backup, CancellationToken.None);
                steps.Add(new AgentStepResult("Rollback", true, $"trigger={ex.GetType().Name}"));
                rollbackCompleted = true;
                // Preset pessimistic reason; it is only dropped when RollbackVerify later succeeds
                // and no endpoint is left unreverted.
                reason = $"El rollback tras {ex.GetType().Name} corrió pero no se pudo confirmar el estado anterior.";
            }
            catch (Exception rex)
            {
                steps.Add(new AgentStepResult("Rollback", false, $"failure={rex.GetType().Name}"));
                reason = $"El rollback tras {ex.GetType().Name} falló con {rex.GetType().Name}: " +
                    "el destino quedó en un estado que la plataforma no puede afirmar.";
            }

            // A restored target is the same claim as a deploy:
            // success is never assumed, and the endpoint itself is asked.
            if (rollbackCompleted)
            {
                try
                {
                    // The restored check expects the previous thumbprint; when none was recorded
                    // the new thumbprint is passed only to fill the field, since endpointRestored
                    // then ignores Success.
                    var restoredExpected = new ExpectedCertificate(string.Empty,
                        backup.PreviousThumbprint ?? cmd.Expected.Sha256Thumbprint);
                    using (OpenLease("rollback-verify"))
                    {
                        var restored = await installer.VerifyAsync(cmd.Binding, restoredExpected, CancellationToken.None);
                        // There are also targets whose configuration never named the
                        // certificate, so the deployed one was added rather than
                        // replacing anything. Rolling back such a target means the
                        // certificate is no longer the one served, and that is a sound
                        // outcome when the endpoint still serves one: an endpoint that
                        // serves nothing is not restored. Everywhere else the served
                        // certificate is the decisive criterion.
                        var endpointRestored = backup.PreviousThumbprint is null
                            ? restored.ServedThumbprint is not null && !string.Equals(restored.ServedThumbprint,
                                cmd.Expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase)
                            : restored.Success;
                        bool restoredStateProven;
                        if (installer is IRollbackStateVerifier rollbackStateVerifier)
                            restoredStateProven = await rollbackStateVerifier.IsRollbackStateRestoredAsync(
                                cmd.Binding, backup, CancellationToken.None);
                        else
                            restoredStateProven = backup.PreviousThumbprint is not null
                                || await IsAuthoritativeEndpointAsync(installer, cmd, OpenLease) is true;
                        verified = endpointRestored && restoredStateProven;
                        steps.Add(new AgentStepResult("RollbackVerify", verified,
                            verified ? null : "restored-endpoint-does-not-match-pre-install-state"));
                    }
                }
                catch (Exception rverify)
                {
                    steps.Add(new AgentStepResult("RollbackVerify", false, $"failure={rverify.GetType().Name}"));
                    reason = $"La comprobación posterior al rollback tras {ex.GetType().Name} falló con {rverify.GetType().Name}.";
                }
            }

            // The rollback runs once, against the target's own endpoint. Every other
            // endpoint that already received the new certificate keeps serving it.
            var unreverted = UnrevertedEndpoints(cmd, installedEndpoints);
            if (unreverted > 0)
            {
                steps.Add(new AgentStepResult("RollbackReach", false, $"unreverted-endpoints={unreverted}"));
                var reach =
                    $"El certificado nuevo ya había quedado instalado en {unreverted} endpoint(s) que el rollback " +
                    "no alcanza —corre una sola vez, contra el endpoint del destino—: siguen sirviéndolo y hay que revertirlos a mano.";
                // When the rollback itself verified, the earlier reason is stale, so only the
                // reach message is kept.
                reason = verified ? reach : $"{reason} {reach}";
                verified = false;
            }

            return AgentCommandResult.Fail(
                verified
                    ? $"Deploy failed ({ex.GetType().Name}); rollback verified."
                    : $"Deploy failed ({ex.GetType().Name}); rollback was not verified.",
                steps.ToArray()) with
            {
                BackupReference = backup.BackupReference,
                RollbackVerified = verified,
                CheckpointVerified = true,
                RequiresManualIntervention = !verified,
                ManualInterventionReason = verified ? null : reason
            };
        }
    }

    static IReadOnlyList<DeployEndpoint> EndpointsOf(DeployCertificateCommand cmd)
    {
        var whole = new DeployEndpoint(cmd.Binding.SiteName, cmd.Binding.Hostname, cmd.Binding.Port);
        // An empty or absent endpoint list means the target's own binding is the only endpoint.
        if (cmd.Endpoints is not { Count: > 0 }) return new[] { whole };
        var valid = cmd.Endpoints
            .Where(e => !string.IsNullOrWhiteSpace(e.Hostname) && e.Port is > 0 and <= 65535)
            .ToArray();
        // If every listed endpoint is invalid (blank host, or port outside 1..65535), fall back to
        // the target's own binding rather than installing nowhere.
        return valid.Length > 0 ? valid : new[] { whole };
    }

    /// The rollback runs once, against this target's own endpoint; every other
    /// installed endpoint is left serving the certificate it was just issued.
    static int UnrevertedEndpoints(DeployCertificateCommand cmd, IReadOnlyList<DeployEndpoint> installed)
        => installed.Count(e => !IsRollbackReach(cmd.Binding, e));

    /// Hostnames are case-insensitive and a trailing dot only marks an absolute
    /// FQDN, so a target declared as `shop.example.` is the endpoint the
    /// rollback reached, not one it left behind.
    static bool IsRollbackReach(TargetBinding binding, DeployEndpoint endpoint)
        => endpoint.Port == binding.Port &&
           string.Equals(endpoint.Hostname?.Trim().TrimEnd('.'), binding.Hostname?.Trim().TrimEnd('.'),
               StringComparison.OrdinalIgnoreCase);

    static TargetBinding BindingFor(DeployCertificateCommand cmd, DeployEndpoint endpoint)
        => cmd.Binding with { SiteName = string.IsNullOrWhiteSpace(endpoint.SiteName) ? cmd.Binding.SiteName : endpoint.SiteName,
            Hostname = endpoint.Hostname, Port = endpoint.Port };

    /// Runs the family's own configuration test before anything is changed.
    /// A family without one reports that the test did not run.
    static async Task<TargetConfigurationCheck> ValidateTargetConfigurationAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd,
        Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        if (installer is not ITargetConfigurationValidator validator) return TargetConfigurationCheck.NotRun;

        using (lease("preflight-config-test", null))
            return await validator.ValidateConfigurationAsync(cmd.Binding, cmd.Material, ct);
    }

    /// A backup only counts when it names a checkpoint and that checkpoint matches
    /// what the endpoint is serving before the install.
    static async Task<DeployPreflight.Result> VerifyCheckpointAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd, InstallBackup backup,
        Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        // A backup with no reference cannot be restored from, so it fails before the endpoint is
        // probed.
        if (string.IsNullOrWhiteSpace(backup.BackupReference))
            return DeployPreflight.Result.Failed("checkpoint-reference-empty");

        try
        {
            using (lease("checkpoint-verify", null))
            {
                var served = await installer.VerifyAsync(cmd.Binding,
                    new ExpectedCertificate(string.Empty, backup.PreviousThumbprint ?? string.Empty), ct);
                // With no previous thumbprint the checkpoint matches when the new certificate is
                // not yet served, so a target already serving it fails here before any install.
                var matches = backup.PreviousThumbprint is null
                    ? !string.Equals(served.ServedThumbprint, cmd.Expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase)
                    : served.Success;
                return matches
                    ? DeployPreflight.Result.Passed
                    : DeployPreflight.Result.Failed("checkpoint-does-not-match-served-state");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return DeployPreflight.Result.Failed($"checkpoint-probe-failed={ex.GetType().Name}");
        }
    }

    /// Asks this agent what its own endpoint is actually serving — the facts it
    /// observes about itself, never a message from somewhere else. Secondary
    /// evidence: a probe that fails says so instead of failing the deploy.
    async Task<ObservedTargetEndpoint?> ObserveEndpointAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd,
        List<AgentStepResult> steps, Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        // When the family says this machine does not own the endpoint, there is
        // nothing of this machine's to observe.
        if (await IsAuthoritativeEndpointAsync(installer, cmd, lease) is false) return null;

        ControlPlane.Core.Security.ServedCertificateObservation observed;
        try
        {
            // Any probe failure, including cancellation, is evidence only and returns null.
            observed = await _endpointObserver.ObserveAsync(cmd.Binding.Hostname, cmd.Binding.Port, ct);
        }
        catch (Exception ex)
        {
            steps.Add(new AgentStepResult("ObserveEndpoint", false, $"failure={ex.GetType().Name}"));
            return null;
        }

        // The claim is about this machine's address; without one there is nothing
        // machine-specific to prove.
        if (string.IsNullOrWhiteSpace(observed.ObservedRemoteAddress))
        {
            steps.Add(new AgentStepResult("ObserveEndpoint", false, "no-observed-address"));
            return null;
        }

        // What is served must still be the certificate this deploy installed.
        // Another one being present proves nothing about what this machine publishes.
        if (string.IsNullOrEmpty(observed.Sha256Thumbprint) ||
            !string.Equals(observed.Sha256Thumbprint, cmd.Expected.Sha256Thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            steps.Add(new AgentStepResult("ObserveEndpoint", false, "observed-thumbprint-is-not-the-installed-one"));
            return null;
        }

        steps.Add(new AgentStepResult("ObserveEndpoint", true, observed.ObservedRemoteAddress));
        return new ObservedTargetEndpoint(cmd.Binding.Hostname, cmd.Binding.Port,
            observed.ObservedRemoteAddress, observed.Sha256Thumbprint, observed.ObservedAt);
    }

    /// The family's own facts about what the served certificate covers, carried
    /// on the command result so the platform can store them. A family without
    /// this on-box fact returns nothing.
    static async Task<IReadOnlyList<string>> ReportCoveredNamesWithoutTlsAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd,
        Func<string, string?, SecretLeaseHandle> lease, CancellationToken ct)
    {
        if (installer is not ICoveredNameReporter reporter) return Array.Empty<string>();
        try
        {
            using (lease("covered-name-report", null))
                return await reporter.GetCoveredNamesWithoutTlsAsync(cmd.Binding, cmd.Material, ct);
        }
        catch (Exception) { return Array.Empty<string>(); }
    }

    /// bool? rather than bool: a family that fails to answer cannot say
    /// whether this machine owns the endpoint, and is presumed neither way.
    static async Task<bool?> IsAuthoritativeEndpointAsync(ITargetInstaller installer, DeployCertificateCommand cmd,
        Func<string, string?, SecretLeaseHandle> lease)
    {
        // A family without an authority interface is treated as owning its endpoint.
        if (installer is not ITlsEndpointAuthority authority) return true;

        try
        {
            using (lease("endpoint-authority", null))
                return await authority.IsAuthoritativeEndpointAsync(cmd.Binding, CancellationToken.None);
        }
        catch (Exception) { return null; }
    }

    /// Lets the deploy path discard its temporary material.
    /// Families without temporaries are a no-op.
    static async Task<AgentStepResult> CommitAsync(
        ITargetInstaller installer, DeployCertificateCommand cmd, InstallBackup backup,
        Func<string, string?, SecretLeaseHandle> lease)
    {
        if (installer is not ICheckpointDisposer disposer)
            return new AgentStepResult("Commit", true, "no-temporaries");
        try
        {
            using (lease("commit", null))
                await disposer.DiscardCheckpointAsync(cmd.Binding, backup, CancellationToken.None);
            return new AgentStepResult("Commit", true, "temporaries-discarded");
        }
        catch (Exception ex) { return new AgentStepResult("Commit", false, $"failure={ex.GetType().Name}"); }
    }
}
