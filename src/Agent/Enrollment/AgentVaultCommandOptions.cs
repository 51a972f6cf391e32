using System;
using System.Collections.Generic;
using System.IO;

namespace Agent.Enrollment;

/// <summary>
/// La llamada a la línea de órdenes del vault convertida en algo con forma.
/// </summary>
public sealed record AgentVaultCommandOptions(
    AgentVaultOperation Operation,
    string RuntimeConfigurationPath,
    string? TargetProtectionLevel = null)
{
    /// <summary>
    /// La confirmación que hay que escribir a mano para borrar los secretos.
    /// </summary>
    public const string EraseConfirmation = "BORRAR";

    /// <summary>
    /// Convierte los argumentos de la línea de órdenes en una orden.
    ///
    /// <para>
    /// La forma es <c>vault {rotate|erase|verify|reseal} --runtime-config &lt;ruta&gt; [--confirm BORRAR]
    /// [--to tpm|os|file]</c>.
    /// </para>
    /// </summary>
    public static AgentVaultCommandOptions Parse(IReadOnlyList<string> args)
    {
        // The first argument is always the operation. Flags follow it in any order.
        if (args.Count == 0)
        {
            throw new ArgumentException(
                "Uso: clm-agent vault rotate|erase|verify|reseal --runtime-config <path> "
                + "[--confirm BORRAR] [--to tpm|os|file].");
        }

        var operation = args[0] switch
        {
            "rotate" => AgentVaultOperation.Rotate,
            "erase" => AgentVaultOperation.Erase,
            "verify" => AgentVaultOperation.Verify,
            "reseal" => AgentVaultOperation.Reseal,
            _ => throw new ArgumentException(
                $"Operación de vault desconocida: '{args[0]}'. Las que hay son 'rotate', 'erase', 'verify' y 'reseal'."),
        };

        string? runtimeConfigurationPath = null;
        string? confirmation = null;
        string? targetProtectionLevel = null;
        // A repeated flag keeps its last value. --confirm is read for every operation but is only
        // checked for erase.
        for (var i = 1; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--runtime-config":
                    runtimeConfigurationPath = ValueOf(args, ref i, "--runtime-config");
                    break;
                case "--confirm":
                    confirmation = ValueOf(args, ref i, "--confirm");
                    break;
                case "--to":
                    // The --to value is checked here, so an unknown target fails before the
                    // operation mismatch below is reached.
                    targetProtectionLevel = ProtectionLevelOf(ValueOf(args, ref i, "--to"));
                    break;
                default:
                    throw new ArgumentException($"Argumento desconocido: '{args[i]}'.");
            }
        }

        if (string.IsNullOrWhiteSpace(runtimeConfigurationPath))
        {
            throw new ArgumentException("El comando de vault necesita '--runtime-config <path>'.");
        }

        // Borrar es la única orden que no tiene vuelta atrás: por eso la confirma el operador a mano.
        if (operation == AgentVaultOperation.Erase
            && !string.Equals(confirmation, EraseConfirmation, StringComparison.Ordinal))
        {
            // The comparison is ordinal, so "borrar" or "Borrar" does not confirm.
            throw new ArgumentException(
                "El borrado criptográfico es irreversible: hay que confirmarlo con '--confirm BORRAR'.");
        }

        // El destino sólo tiene sentido al re-sellar.
        if (targetProtectionLevel is not null && operation != AgentVaultOperation.Reseal)
        {
            throw new ArgumentException("'--to' sólo tiene sentido con 'reseal'.");
        }

        // A relative path is resolved against the current directory at parse time.
        return new AgentVaultCommandOptions(
            operation,
            Path.GetFullPath(runtimeConfigurationPath),
            targetProtectionLevel);
    }

    // El nombre en minúscula se cruza en una tabla con el nivel de protección, y no se convierte por mayúsculas.
    private static string ProtectionLevelOf(string value) => value switch
    {
        "tpm" => "Tpm",
        "os" => "Os",
        "file" => "File",
        _ => throw new ArgumentException(
            $"Destino de re-sellado desconocido: '{value}'. Los que hay son 'tpm', 'os' y 'file'."),
    };

    private static string ValueOf(IReadOnlyList<string> args, ref int index, string flag)
    {
        // A next token starting with "--" counts as the next flag, not as a value. So "--to
        // --confirm" fails here instead of swallowing the flag.
        if (index + 1 >= args.Count || args[index + 1].StartsWith("--", StringComparison.Ordinal))
        {
            throw new ArgumentException($"{flag} necesita un valor.");
        }

        // Moves the loop index past the value just consumed.
        return args[++index];
    }
}
