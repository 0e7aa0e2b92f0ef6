/*
 * Checks the arguments of the cancellation-tracking and confirmation verbs and decides whether a
 * confirmation may go ahead, using only values and a ledger row, without host or I/O.
 * ValidarArgumentos first runs the folio, user and motive checks of ValidarArgumentosConfirmar,
 * then the rules that pair motive 01 with a substitute UUID, and returns the first error message
 * or null. DecidirConfirmacion turns a ledger row and an optional motive argument into a
 * DecisionConfirmacionCli: either Procede with the effective motive, or a refusal carrying exit
 * code, message and the row's state.
 */
using Cfdi.Core.Modelo;
using Cfdi.Core.Servicios;

namespace Cfdi.Cli.Cli;

/// <summary>
/// Reglas puras de los argumentos de <c>seguimiento-cancelacion</c> y de
/// <c>confirmar-cancelacion</c>, fuera de System.CommandLine: validación de --motivo,
/// --sustituto, folio y usuario sin levantar el host.
/// </summary>
internal static class ReglasVerbosSeguimiento
{
    public static bool EsMotivoValido(string motivo) => MotivosCancelacion.EsValido(motivo);

    /// <summary>
    /// Forma válida de un UUID: 32 hexadecimales en 8-4-4-4-12 con guiones.
    /// </summary>
    public static bool EsUuidValido(string valor) =>
        !string.IsNullOrWhiteSpace(valor)
        && Guid.TryParseExact(valor.Trim(), "D", out _);

    /// <summary>Validación previa a la resolución de la fila (folio/usuario presentes,
    /// motivo y sustituto coherentes entre sí).</summary>
    public static string? ValidarArgumentos(
        int folio,
        int usuario,
        string? motivo,
        string? sustituto)
    {
        // The basic checks run first, so a bad folio or user is reported even when motive and
        // substitute are also wrong.
        var basica = ValidarArgumentosConfirmar(folio, usuario, motivo);
        if (basica is not null)
        {
            return basica;
        }

        // The pairing rules come before the UUID format check: motive 02 with substitute "abc"
        // gets the "only with 01" message, not the UUID one.
        if (motivo is "01" && sustituto is null)
        {
            return "--motivo 01 requiere --sustituto <UUID del CFDI sustituto>.";
        }

        // A substitute given with no motive also lands here, because null is not "01".
        if (sustituto is not null && motivo != "01")
        {
            return "--sustituto solo se usa con --motivo 01 (cancelación con sustitución).";
        }

        if (sustituto is not null && !EsUuidValido(sustituto))
        {
            return $"--sustituto «{sustituto}» no es un UUID válido (32 hexadecimales 8-4-4-4-12 con guiones).";
        }

        return null;
    }

    public static string? ValidarArgumentosConfirmar(int folio, int usuario, string? motivo)
    {
        if (folio <= 0)
        {
            return $"El folio debe ser un número positivo (llegó {folio}).";
        }

        if (usuario <= 0)
        {
            return $"--usuario debe ser la clave numérica positiva del usuario del sistema (Clave_Siete); llegó {usuario}.";
        }

        // A null motive passes, so the confirmation path can fall back to the motive stored in the
        // ledger.
        if (motivo is not null && !EsMotivoValido(motivo))
        {
            return $"--motivo «{motivo}» no es una clave c_MotivoCancelacion: use 01, 02, 03 o 04.";
        }

        return null;
    }

    /// <summary>Decide si <c>confirmar-cancelacion</c> procede con la fila de la bitácora, antes de
    /// tocar el PAC: solo una fila Confirmable, con un motivo coherente y, para el motivo 01, un
    /// UUID sustituto válido.
    /// </summary>
    public static DecisionConfirmacionCli DecidirConfirmacion(
        SeguimientoCancelacion? fila,
        string? motivoArgumento)
    {
        // A missing row gives 44, the same code Mapear yields when there is no row.
        if (fila is null)
        {
            return new DecisionConfirmacionCli(
                Procede: false,
                Motivo: string.Empty,
                Exit: 44,
                Mensaje: "La bitácora de cancelaciones no tiene este comprobante: solo se confirma una fila que el SAT ya reporta Cancelada. No se llamó al PAC.",
                Estado: null);
        }

        if (fila.Estado != EstadoSeguimientoCancelacion.Confirmable)
        {
            // With exito and falloSistemico false, Mapear gives 43 for Solicitada or EnProceso and
            // 44 for any other non-Confirmable state.
            return new DecisionConfirmacionCli(
                Procede: false,
                Motivo: string.Empty,
                Exit: ExitSeguimientoCancelacion.Mapear(
                    exito: false,
                    falloSistemico: false,
                    estadoFinal: fila.Estado,
                    noEnviada: false),
                Mensaje: $"La bitácora tiene este comprobante en estado {MapeoEstadoSeguimiento.ATexto(fila.Estado)}: solo se confirma una fila Confirmable (el SAT ya la reporta Cancelada). No se llamó al PAC.",
                Estado: fila.Estado);
        }

        // A blank ledger motive counts as absent, and the stored value is trimmed, so " 02 " in
        // the ledger matches an argument of "02"; the argument itself is compared as given.
        var motivoFila = string.IsNullOrWhiteSpace(fila.Motivo) ? null : fila.Motivo.Trim();
        if (motivoFila is not null
            && motivoArgumento is not null
            && !string.Equals(motivoFila, motivoArgumento, StringComparison.Ordinal))
        {
            // A contradicting motive argument gives exit 2, the only refusal here not tied to the
            // row's state.
            return new DecisionConfirmacionCli(
                Procede: false,
                Motivo: string.Empty,
                Exit: 2,
                Mensaje:
                    $"--motivo {motivoArgumento} no coincide con el motivo {motivoFila} que la bitácora registró " +
                    "para este comprobante. Omita --motivo para usar el de la bitácora. No se llamó al PAC.",
                Estado: fila.Estado);
        }

        // With no motive on either side the decision proceeds with an empty Motivo, and the motive
        // 01 substitute check never runs.
        if (motivoFila is null && motivoArgumento is null)
        {
            return new DecisionConfirmacionCli(
                Procede: true,
                Motivo: string.Empty,
                Exit: 0,
                Mensaje: string.Empty,
                Estado: fila.Estado);
        }

        // The ledger motive wins; the argument is used only when the ledger has none, and one of
        // them is non-null because the branch above returned when both were null.
        var motivoEfectivo = motivoFila ?? motivoArgumento!;
        if (!EsMotivoValido(motivoEfectivo))
        {
            return new DecisionConfirmacionCli(
                Procede: false,
                Motivo: string.Empty,
                Exit: 44,
                Mensaje: $"El motivo «{motivoEfectivo}» registrado en la bitácora no es una clave c_MotivoCancelacion válida. No se llamó al PAC.",
                Estado: fila.Estado);
        }

        // The substitute comes from the row's FolioSustituto, not from any argument, and
        // EsUuidValido rejects null or blank values.
        if (motivoEfectivo == "01" && !EsUuidValido(fila.FolioSustituto))
        {
            return new DecisionConfirmacionCli(
                Procede: false,
                Motivo: string.Empty,
                Exit: 44,
                Mensaje: "Motivo 01: la bitácora no tiene un UUID sustituto válido para reenviarlo al PAC. No se llamó al PAC.",
                Estado: fila.Estado);
        }

        // Motivo carries the trimmed effective value, for example a ledger motive of " 01 " is
        // returned as "01".
        return new DecisionConfirmacionCli(
            Procede: true,
            Motivo: motivoEfectivo,
            Exit: 0,
            Mensaje: string.Empty,
            Estado: fila.Estado);
    }
}

/// <summary>Veredicto puro de <c>confirmar-cancelacion</c>.</summary>
internal sealed record DecisionConfirmacionCli(
    bool Procede,
    string Motivo,
    int Exit,
    string Mensaje,
    EstadoSeguimientoCancelacion? Estado);
