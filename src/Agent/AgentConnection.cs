using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Agent.Security;
using Agent.Transport;
using ControlPlane.Core.Contracts;
using ControlPlane.Core.Security;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;

namespace Agent;

/// <summary>
/// Builds the host description sent with every registration; every read that can fail falls back to
/// null, "Unknown" or the runtime description rather than throwing.
/// </summary>
public static class AgentHostProfile
{
    private const string OsReleasePath = "/etc/os-release";

    public static AgentHostProfileDescriptor Describe()
        => Describe(vault: null, transportTrialPending: null);

    public static AgentHostProfileDescriptor Describe(
        ISecretStore? vault,
        bool? transportTrialPending = null)
    {
        // Read once so the descriptor and the capability probe see the same protection level.
        var protection = DescribeVaultProtection(vault);
        return AgentHostProfilePolicy.Normalise(new AgentHostProfileDescriptor(
            DescribeOperatingSystem(ReadOsRelease(), RuntimeInformation.OSDescription),
            protection,
            ReadAnchor(vault),
            Agent.Crypto.VaultProtectionCapabilityProbe.Probe(protection),
            transportTrialPending,
            AgentPluginCatalog.Version,
            RuntimeKeyFromRid(RuntimeInformation.RuntimeIdentifier),
            AgentPluginCatalog.Profile));
    }

    /// <summary>
    /// La llave de release (<c>win-x64</c> / <c>linux-x64</c>) que nombra el trust
    /// index. <c>win10-x64</c> es <c>win-x64</c>: el prefijo de familia no entra.
    /// Un RID que no es de la matriz soportada devuelve null.
    /// </summary>
    public static string? RuntimeKeyFromRid(string? rid)
    {
        // Only x64 RIDs map. The match is ordinal and case-sensitive: "linux-musl-x64" gives
        // "linux-x64", while "win-arm64", "osx-x64" and "Win-x64" give null.
        if (string.IsNullOrWhiteSpace(rid))
        {
            return null;
        }
        var normalised = rid.Trim();
        if (!normalised.EndsWith("-x64", StringComparison.Ordinal))
        {
            return null;
        }
        if (normalised.StartsWith("win", StringComparison.Ordinal))
        {
            return "win-x64";
        }
        if (normalised.StartsWith("linux", StringComparison.Ordinal))
        {
            return "linux-x64";
        }
        return null;
    }

    /// <summary>
    /// Reading a vault's protection level can touch the disk or keys, so I/O and crypto failures
    /// report "Unknown" instead of failing registration.
    /// </summary>
    private static string DescribeVaultProtection(ISecretStore? vault)
    {
        try
        {
            return vault switch
            {
                Agent.Crypto.OrbitVault v => v.ProtectionLevel,
                Agent.Crypto.AesGcmFileSecretStore => "File",
                Agent.Crypto.DpapiSecretStore => "Os",
                _ => "Unknown",
            };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            return "Unknown";
        }
    }

    private static AgentVaultAnchorDescriptor? ReadAnchor(ISecretStore? vault)
    {
        if (vault is not Agent.Crypto.OrbitVault orbit)
        {
            return null;
        }
        try
        {
            return orbit.ReadAnchor();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException)
        {
            // Un ancla ilegible no puede hacerle perder al agente su propio registro.
            return null;
        }
    }

    /// <summary>
    /// The first PRETTY_NAME with a non-empty value wins: PRETTY_NAME="Example Linux 1" gives
    /// Example Linux 1. Trim drops a trailing \r from CRLF files, and an empty value keeps
    /// scanning.
    /// </summary>
    public static string DescribeOperatingSystem(string? osReleaseContent, string fallback)
    {
        if (string.IsNullOrEmpty(osReleaseContent))
        {
            return fallback;
        }
        foreach (var rawLine in osReleaseContent.Split('\n'))
        {
            var line = rawLine.Trim();
            if (!line.StartsWith("PRETTY_NAME=", StringComparison.Ordinal))
            {
                continue;
            }
            var value = line["PRETTY_NAME=".Length..].Trim().Trim('"');
            if (value.Length > 0)
            {
                return value;
            }
        }
        return fallback;
    }

    private static string? ReadOsRelease()
    {
        // Windows has no os-release, so the null makes the caller use
        // RuntimeInformation.OSDescription.
        if (OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            return File.Exists(OsReleasePath) ? File.ReadAllText(OsReleasePath) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}

public sealed class AgentConnection : IAsyncDisposable
{
    /// <summary>
    /// Cada cuánto el agente vuelve a mirar si el hub lo reconoce.
    /// </summary>
    public static readonly TimeSpan DefaultReprobeInterval = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Cuánto puede estar la conexión con el hub sin estar <c>Connected</c> antes de que el
    /// agente pida el fin del episodio.
    ///
    /// <para>
    /// Es <c>2 x (SlowestReconnectDelay + exchangeTimeout)</c>: el intervalo nace de esa suma
    /// con el doble de margen sobre ella.
    /// </para>
    /// </summary>
    public static readonly TimeSpan HubSessionLostAfter = 2 * (AgentHubConnectionFactory.SlowestReconnectDelay + SatelliteSessionMux.DefaultExchangeTimeout);

    private readonly HubConnection connection;
    private readonly string agentId;
    private readonly AgentCredentialKeyStore? keyStore;
    private readonly AgentRuntimeSecurityContext? runtime;
    private readonly AgentSignedCommandProcessor signedCommands;
    private readonly AgentOfflineQueueSynchronizer? offlineQueue;
    private readonly AgentTransportDescriptor transportDescriptor;
    private readonly AgentHostProfileDescriptor hostProfile;
    private readonly ITransportTrial? transportTrial;
    private readonly SemaphoreSlim registerGate = new(1, 1);
    private readonly CancellationTokenSource synchronizationCancellation = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters from running inline inside TrySetResult on a
    /// SignalR callback thread.
    /// </summary>
    private readonly TaskCompletionSource tunnelClosed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource hubSessionLost = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly AgentCredentialKeyDescriptor registrationOnlyDescriptor;
    private readonly ILogger? logger;
    private readonly TimeSpan reprobeInterval;
    private Task? synchronizationTask;
    private Task? keepRegisteredTask;
    // El anuncio SOBRE LA CONEXIÓN VIVA al confirmarse el transporte: el
    // re-registro por túnel.
    private Task? announcementTask;
    /// <summary>
    /// Set to 1 only after a registration completes; OnTunnelClosedAsync swaps it back to 0, so
    /// keys are purged at most once per open session.
    /// </summary>
    private int sessionOpen;
    private readonly TimeSpan hubSessionLostAfter;
    // 0 = la conexión está viva. Timestamp de Stopwatch = un episodio de reconexión en
    // curso.
    private long reconnectingSince;

    public AgentConnection(
        HubConnection connection,
        string agentId,
        AgentCredentialKeyStore? keyStore,
        AgentRuntimeSecurityContext? runtime,
        AgentSignedCommandProcessor signedCommands,
        AgentTransportDescriptor transportDescriptor,
        AgentOfflineQueueSynchronizer? offlineQueue = null,
        ILogger? logger = null,
        TimeSpan? reprobeInterval = null,
        AgentHostProfileDescriptor? hostProfile = null,
        ISecretStore? vault = null,
        ITransportTrial? transportTrial = null,
        TimeSpan? hubSessionLostAfter = null)
    {
        // Both would set TransportTrialPending, so the constructor refuses to pick one.
        if (hostProfile is not null && transportTrial is not null)
        {
            throw new ArgumentException(
                "Un perfil de host ya armado y un transporte a prueba deciden los dos el mismo campo. " +
                "Pasá uno: el perfil si querés fijarlo entero, o el trial para que lo declare el agente.",
                nameof(transportTrial));
        }
        this.hostProfile = hostProfile ?? AgentHostProfile.Describe(vault, transportTrial?.IsPending);
        this.transportTrial = transportTrial;
        this.connection = connection;
        this.agentId = agentId;
        this.keyStore = keyStore;
        this.runtime = runtime;
        this.signedCommands = signedCommands;
        this.offlineQueue = offlineQueue;
        this.transportDescriptor = transportDescriptor;
        this.logger = logger;
        this.reprobeInterval = reprobeInterval ?? DefaultReprobeInterval;
        this.hubSessionLostAfter = hubSessionLostAfter ?? HubSessionLostAfter;
        // Built once per connection and used only when there is no key store.
        registrationOnlyDescriptor = CreateRegistrationOnlyDescriptor();
    }

    /// <summary>
    /// Se completa cuando el hub cierra el túnel con el control plane y el agente
    /// destruye sus llaves RSA dinámicas de sesión.
    /// </summary>
    public Task TunnelClosed => tunnelClosed.Task;

    /// <summary>
    /// Se completa cuando la conexión con el hub lleva <see cref="hubSessionLostAfter"/> sin
    /// estar Connected y la reconexión automática no la recuperó.
    /// </summary>
    public Task HubSessionLost => hubSessionLost.Task;

    public async Task StartAsync(CancellationToken ct)
    {
        // Signed commands run with CancellationToken.None, so shutting the agent down does not
        // cancel one already running.
        connection.On<SignedAgentCommandEnvelope, SignedAgentCommandResult>(
            "ExecuteSignedCommand",
            command => signedCommands.HandleAsync(command, CancellationToken.None));
        connection.On("TunnelShutdown", () => OnTunnelClosedAsync(synchronizationCancellation.Token));
        // Reconectar solo no alcanza: en cada reconexión hay que volver a registrar el
        // Satellite, porque el hub perdió el mapa agente -> conexión.
        connection.Reconnecting += OnReconnectingAsync;
        connection.Reconnected += OnReconnectedAsync;
        // Closed indica que SignalR dejó de reintentar; el handler deja el rastro.
        connection.Closed += OnClosedAsync;

        // Handlers are attached before starting, so a call the hub sends right after connecting is
        // not missed.
        await connection.StartAsync(ct);

        if (transportTrial is not null)
        {
            // Antes de registrar. El evento queda suscripto para el resto de la vida:
            // cada confirmación vuelve a mandar el registro por el túnel.
            transportTrial.Committed += OnTransportTrialCommitted;
        }

        // Runs on the caller's token, so a failed first registration leaves StartAsync before any
        // background loop starts.
        await RegisterAsync(ct);
        keepRegisteredTask = KeepRegisteredAsync(synchronizationCancellation.Token);
        if (offlineQueue is not null)
        {
            synchronizationTask = offlineQueue.RunAsync(connection, synchronizationCancellation.Token);
        }
    }

    /// <summary>
    /// Without an offline queue this waits until disposal cancels it, so it ends canceled rather
    /// than completed.
    /// </summary>
    public Task Completion =>
        synchronizationTask ?? Task.Delay(Timeout.Infinite, synchronizationCancellation.Token);

    private async Task RegisterAsync(CancellationToken ct)
    {
        // Se toma ANTES del try y se suelta en su finally: el gate ordena las registraciones
        // para que dos registros no corran a la vez.
        await registerGate.WaitAsync(ct);
        try
        {
            var key = keyStore is null ? registrationOnlyDescriptor : await keyStore.GetDescriptorAsync(ct);
            // hostProfile was fixed at construction, so the trial's pending flag is re-read on
            // every registration.
            var profile = transportTrial is null
                ? hostProfile
                : hostProfile with { TransportTrialPending = transportTrial.IsPending };
            AgentRegistrationReceipt? receipt;
            try
            {
                receipt = await connection.InvokeAsync<AgentRegistrationReceipt?>(
                "RegisterWithHostProfile",
                agentId,
                key,
                transportDescriptor,
                "clm-agent-message-v1",
                signedCommands.ResultSigningKey,
                offlineQueue is null ? null : "clm-agent-offline-v1",
                profile,
                ct);
            }
            catch (HubException exception) when (exception.Message.Contains("AGENT_TUNNEL_DISABLED", StringComparison.Ordinal))
            {
                // A hub refusal for a disabled tunnel is handled like a TunnelShutdown call. The
                // return still passes through the finally, which releases the gate.
                await OnTunnelClosedAsync(ct);
                return;
            }
            if (runtime is not null)
            {
                runtime.Update(receipt);
            }
            // Only a registration that returned marks the session open; a throwing invoke leaves
            // the flag as it was.
            Interlocked.Exchange(ref sessionOpen, 1);
        }
        finally
        {
            registerGate.Release();
        }
    }

    private Task OnReconnectingAsync(Exception? error)
    {
        // Written here and read-and-cleared on a different callback, hence Volatile and
        // Interlocked.
        Volatile.Write(ref reconnectingSince, Stopwatch.GetTimestamp());
        Quietly(() => logger?.LogWarning(
            error,
            "Se perdió la sesión con el hub: SignalR empezó a reconectar. Si vuelve, la siguiente línea lo dice; si no, a los {Segundos:n0} s el episodio se cierra entero y se reabre.",
            hubSessionLostAfter.TotalSeconds));
        return Task.CompletedTask;
    }

    private Task OnReconnectedAsync(string? connectionId)
    {
        // Reads and clears in one step. A zero means no start time was recorded, so no duration is
        // logged.
        var since = Interlocked.Exchange(ref reconnectingSince, 0);
        Quietly(() =>
        {
            if (since == 0)
            {
                logger?.LogInformation("Volvió la sesión con el hub y se re-registra el Satellite.");
            }
            else
            {
                logger?.LogInformation(
                    "Volvió la sesión con el hub tras {Segundos:n1} s y se re-registra el Satellite.",
                    Stopwatch.GetElapsedTime(since).TotalSeconds);
            }
        });

        // Se re-registra por el mismo camino que el arranque inicial. Sin token: el
        // callback no tiene uno.
        return RegisterAsync(CancellationToken.None);
    }

    private Task OnClosedAsync(Exception? error)
    {
        Quietly(() => logger?.LogWarning(
            error,
            "La conexión con el hub quedó CERRADA y SignalR no va a reintentar: es terminal. Con la política de reconexión de producción esto no debería ocurrir nunca, así que esta línea dice que algo del cableado del transporte cambió."));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Ejecuta un rastro de log sin que un sumidero que revienta mate el hilo de SignalR
    /// que lo llamó.
    /// </summary>
    private static void Quietly(Action trace)
    {
        try
        {
            trace();
        }
        // El filtro es deliberadamente ancho: cualquier Exception.
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A separate watchdog from the Reconnecting/Reconnected callbacks. It re-registers only when a
    /// runtime context exists and is unbound, and it times how long the hub has been away.
    /// </summary>
    private async Task KeepRegisteredAsync(CancellationToken ct)
    {
        // Timestamp de Stopwatch y no un DateTimeOffset: es tiempo monótono.
        long? hubUnreachableSince = null;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(reprobeInterval, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            if (connection.State != HubConnectionState.Connected)
            {
                hubUnreachableSince = WatchForALostHubSession(hubUnreachableSince);
                // Si el hub no está conectado el REGISTER no va a llegar.
                continue;
            }

            // Any sweep that finds the hub Connected restarts the outage clock, so only an
            // unbroken outage counts.
            hubUnreachableSince = null;

            if (runtime is null || runtime.IsBound)
            {
                continue;
            }
            try
            {
                await RegisterAsync(ct);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Un fallo de red transitorio no debería matar el loop: el próximo ciclo
                // lo reintenta, también la invocación que SignalR cancela al caerse la
                // conexión. Sólo el token propio termina el loop. Loguear en Debug para
                // no inundar en operación normal.
                logger?.LogDebug(ex, "Reintento de registro del Satellite falló; se reintenta en el próximo ciclo.");
            }
        }
    }

    /// <summary>
    /// Lleva la cuenta de cuánto hace que el hub no está Connected y, pasado
    /// <see cref="hubSessionLostAfter"/>, completa <see cref="HubSessionLost"/>. La lectura
    /// la hace la barrida de cada <see cref="reprobeInterval"/>, así que la precisión es
    /// ±<see cref="reprobeInterval"/>.
    /// </summary>
    private long? WatchForALostHubSession(long? unreachableSince)
    {
        // The clock starts at the first sweep that sees the hub down, up to one interval after the
        // real drop. With the default 15 s interval, the request lands up to about 30 s past the
        // threshold.
        var since = unreachableSince ?? Stopwatch.GetTimestamp();
        // HubSessionLost is one-shot and never resets, so later sweeps only carry the timestamp
        // forward.
        if (hubSessionLost.Task.IsCompleted)
        {
            // El episodio ya se pidió: no se registra dos veces.
            return since;
        }
        var down = Stopwatch.GetElapsedTime(since);
        if (down < hubSessionLostAfter)
        {
            return since;
        }
        Quietly(() => logger?.LogWarning(
            "La conexión con el hub lleva {Segundos:n0} s seguidos sin estar Connected y la reconexión automática no la recuperó: se pide el fin del episodio, o sea que se cierra el transporte y se reabre todo desde cero —transporte, conexión y registro—.",
            down.TotalSeconds));
        hubSessionLost.TrySetResult();
        return since;
    }

    private void OnTransportTrialCommitted()
    {
        // Each commit replaces the stored task, so DisposeAsync awaits only the latest
        // announcement.
        Volatile.Write(ref announcementTask, AnnounceTransportTrialAsync());
    }

    private async Task AnnounceTransportTrialAsync()
    {
        try
        {
            // Goes through registerGate, so it never overlaps a reconnect or watchdog
            // registration.
            await RegisterAsync(synchronizationCancellation.Token);
            logger?.LogInformation(
                "El transporte a prueba quedó confirmado: se re-registra por la conexión viva para que el control plane pueda retirar el relay.");
            return;
        }
        catch (OperationCanceledException) when (synchronizationCancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            logger?.LogWarning(
                exception,
                "No se pudo anunciar la confirmación del transporte a prueba; el control plane se enterará en la registración siguiente.");
        }
    }

    private async Task OnTunnelClosedAsync(CancellationToken ct)
    {
        // Both the TunnelShutdown handler and a refused registration reach here; the exchange lets
        // only the first one purge.
        if (Interlocked.Exchange(ref sessionOpen, 0) == 0)
        {
            return;
        }

        try
        {
            if (keyStore is not null)
            {
                await keyStore.PurgeAsync(ct);
            }

            runtime?.Clear();
            logger?.LogWarning(
                "El túnel del Satellite fue apagado por el kill-switch del cliente: se destruyeron las llaves RSA dinámicas de sesión y quedó incomunicado hasta reencenderlo.");
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            logger?.LogError(exception, "Fallo al destruir las llaves de sesión tras el apagado del túnel.");
        }
        finally
        {
            // TunnelClosed completes even when the purge failed, so waiters are always released.
            tunnelClosed.TrySetResult();
        }
    }

    /// <summary>
    /// The private key is discarded when rsa is disposed; only the SubjectPublicKeyInfo leaves. The
    /// fingerprint is lowercase hex SHA-256 of it, 64 characters. The window opens a minute before
    /// creation and closes an hour after it, 61 minutes in all, and is never renewed for this
    /// connection.
    /// </summary>
    private static AgentCredentialKeyDescriptor CreateRegistrationOnlyDescriptor()
    {
        using var rsa = RSA.Create(2048);
        var publicKey = rsa.ExportSubjectPublicKeyInfo();
        var createdAt = DateTimeOffset.UtcNow;
        return new AgentCredentialKeyDescriptor(
            "1",
            Convert.ToHexString(SHA256.HashData(publicKey)).ToLowerInvariant(),
            "RSA-OAEP-256+A256GCM",
            Convert.ToBase64String(publicKey),
            createdAt.AddMinutes(-1),
            createdAt.AddHours(1));
    }

    public async ValueTask DisposeAsync()
    {
        // Unsubscribe before cancelling, so no new announcement starts after the task list is
        // taken.
        if (transportTrial is not null)
        {
            transportTrial.Committed -= OnTransportTrialCommitted;
        }
        synchronizationCancellation.Cancel();
        // Only cancellations caused by this disposal are swallowed; any other failure leaves
        // DisposeAsync before the connection is disposed.
        foreach (var background in new[] { synchronizationTask, keepRegisteredTask, Volatile.Read(ref announcementTask) })
        {
            if (background is null)
            {
                continue;
            }
            try
            {
                await background;
            }
            catch (OperationCanceledException) when (synchronizationCancellation.IsCancellationRequested)
            {
            }
        }
        // Disposed only after the loops that use the connection have stopped.
        await connection.DisposeAsync();
        registerGate.Dispose();
        synchronizationCancellation.Dispose();
    }
}
