/*
 * HandleAsync turns a reprofile command into an AgentCommandResult. It rejects an incomplete
 * descriptor up front, then hands the descriptor to the stager, which fetches and verifies the
 * package. It then asks the activator to begin with the staged package and the current time.
 * Verification and staging failures come back as failed results with a code, while other exception
 * types propagate to the caller.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ControlPlane.Core.Commands;

namespace Agent.Handlers;

/// <summary>
/// Descarga, verifica y deja en staging el paquete re-profile y, sólo con todo verificado,
/// lo entrega a <see cref="ReprofileActivator"/>.
/// </summary>
public sealed class ReprofilePackageHandler
{
    private readonly ReprofilePackageStager stager;
    private readonly ReprofileActivator activator;
    private readonly Func<DateTime> clock;

    public ReprofilePackageHandler(
        ReprofilePackageStager stager, ReprofileActivator activator, Func<DateTime>? clock = null)
    {
        this.stager = stager;
        this.activator = activator;
        // The clock can be injected. By default, activation decisions use DateTime.UtcNow.
        this.clock = clock ?? (() => DateTime.UtcNow);
    }

    public async Task<AgentCommandResult> HandleAsync(ReprofilePackageCommand command, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(command);
        var d = command.Package;
        // Both digests must be 64 characters long, the length of a SHA-256 value in hex. The
        // remaining fields only need to be non-blank.
        if (d is null || string.IsNullOrWhiteSpace(d.Sha256) || d.Sha256.Length != 64 ||
            string.IsNullOrWhiteSpace(d.SigningCertificateSha256) || d.SigningCertificateSha256.Length != 64 ||
            string.IsNullOrWhiteSpace(d.SigningCertificateBase64) ||
            string.IsNullOrWhiteSpace(d.PluginProfile) || string.IsNullOrWhiteSpace(d.Version))
        {
            return AgentCommandResult.Fail("REPROFILE_DESCRIPTOR_INVALID",
                new AgentStepResult("validate", false, "descriptor incompleto o mal formado"));
        }

        try
        {
            var staged = await stager.StageAsync(d, ct);
            var decision = activator.Begin(command.Activation, staged, d.Runtime, clock());
            // The command still returns Ok when activation reports ACTIVATION_LAUNCH_FAILED. Only
            // the activate step is marked false, and the payload repeats the disposition.
            return AgentCommandResult.Ok(
                new AgentStepResult("verify", true, "sha256 + firma CMS OK (firmante " + d.SigningKeyId + ")"),
                new AgentStepResult("stage", true, "paquete verificado en staging para el perfil " +
                    staged.PluginProfile),
                new AgentStepResult("activate", decision.Disposition != "ACTIVATION_LAUNCH_FAILED",
                    decision.Disposition + ": " + decision.Detail)) with
            {
                PayloadJson = JsonSerializer.Serialize(new
                {
                    pluginProfile = staged.PluginProfile,
                    version = staged.Version,
                    stagedPath = staged.StagedPath,
                    activation = decision.Disposition,
                    notBeforeUtc = decision.NotBeforeUtc,
                }),
            };
        }
        catch (PackageVerificationException pex)
        {
            return AgentCommandResult.Fail(pex.Code,
                new AgentStepResult("verify", false, pex.Detail ?? pex.Code));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Net.Http.HttpRequestException or TaskCanceledException)
        {
            // Only IO, access, HTTP and task-cancellation exceptions map to this code, and the
            // result reports just the exception type name. Any other exception escapes
            // HandleAsync.
            return AgentCommandResult.Fail("REPROFILE_STAGING_FAILED",
                new AgentStepResult("stage", false, ex.GetType().Name));
        }
    }
}
