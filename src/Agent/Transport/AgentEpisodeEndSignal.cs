using System.Threading;
using System.Threading.Tasks;

namespace Agent.Transport;

/// <summary>
/// Línea por la que el control plane cierra, por iniciativa propia, un episodio que
/// todavía no se ha caído.
///
/// <para>Al cerrarse el episodio, el supervisor (<c>AgentWorker</c>) reabre con la
/// configuración que haya escrita en ese momento.</para>
/// </summary>
public sealed class AgentEpisodeEndSignal
{
    /// <summary>
    /// Always holds a source; only the most recently armed one can be signalled by Request.
    /// </summary>
    private TaskCompletionSource pending = Fresh();

    /// <summary>
    /// Arma la señal para el episodio que empieza y devuelve el cierre de ese
    /// episodio. Lo que ya hubiera quedado a la espera se da por disparado y no pasa
    /// al episodio nuevo.
    /// </summary>
    public Task Arm()
    {
        var next = Fresh();
        // Exchange and completion of the old source are one step, so a Request racing with Arm
        // lands either on the old episode or on the new one, never nowhere.
        Interlocked.Exchange(ref pending, next).TrySetResult();
        return next.Task;
    }

    /// <summary>
    /// Cierra el episodio armado en ese momento.
    /// </summary>
    public void Request() => Volatile.Read(ref pending).TrySetResult();

    /// <summary>
    /// Continuations run asynchronously so that completing the signal never runs episode teardown
    /// on the caller of Request.
    /// </summary>
    private static TaskCompletionSource Fresh()
        => new(TaskCreationOptions.RunContinuationsAsynchronously);
}
