using System.Diagnostics.CodeAnalysis;
using Cfdi.Core.Modelo;
using Cfdi.Core.Pac;

namespace Cfdi.Cli.Cli;

/// <summary>
/// Parseador del modo compacto del CLI: «F,960», «P,957», «XF,930,1019» (F/P/T/D, o
/// X+letra para cancelar). Sin acoplamiento a System.CommandLine para facilitar pruebas
/// unitarias.
///
/// Códigos reservados: F=Factura, P=Pago, T=Traslado, D=Documento.
/// </summary>
public static class ParseadorCompacto
{
    /// <summary>
    /// Tokens aceptados en el tercer campo de la invocación compacta como marca de
    /// ambiente de PRUEBAS. Presentarlos equivale a <c>--ambiente SANDBOX</c>.
    /// </summary>
    private static readonly string[] TokensSandbox =
    {
        "SANDBOX",
        "PRUEBA",
        "PRUEBAS",
        "TEST",
        "S",
    };

    /// <summary>
    /// True si la línea cruda es candidata al modo compacto: un único posicional
    /// que contiene coma.
    /// </summary>
    internal static bool EsInvocacionCompacta(string[] args)
    {
        // Only a single positional argument counts; a compact token mixed with options falls
        // through to the long-form parser.
        if (args is null || args.Length != 1)
        {
            return false;
        }

        return args[0].Contains(',', StringComparison.Ordinal);
    }

    /// <summary>
    /// True si la cadena es un token de SANDBOX/pruebas (case-insensitive).
    /// </summary>
    private static bool EsTokenSandbox(string token)
    {
        return Array.Exists(
            TokensSandbox,
            t => string.Equals(t, token, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Traduce la invocación compacta a un <see cref="ComandoCli"/>: «F,960» timbra,
    /// «F,960,SANDBOX» timbra en pruebas y «XF,930,1019» cancela con el usuario indicado.
    /// </summary>
    public static bool IntentarParsear(
        string raw,
        [NotNullWhen(true)] out ComandoCli? comando,
        [NotNullWhen(false)] out string? error)
    {
        comando = null;
        error = null;
        if (string.IsNullOrWhiteSpace(raw))
        {
            error = "Comando vacío.";
            return false;
        }

        // RemoveEmptyEntries means "F,,960" reads as two fields and a trailing comma is dropped,
        // so "F,960," still timbra.
        var partes = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (partes.Length < 2 || partes.Length > 3)
        {
            error = $"Formato esperado 'F,<folio>' o 'XF,<folio>,<usuario>'. Recibido: '{raw}'.";
            return false;
        }

        // Upper-casing first makes "xf" and "f" behave like "XF" and "F".
        var prefijo = partes[0].ToUpperInvariant();
        var esCancelacion = prefijo.StartsWith('X');
        // For "X" alone the remainder is an empty string, which the switch rejects as an unknown
        // prefix.
        var letra = esCancelacion ? prefijo[1..] : prefijo;
        if (!IntentarMapearTipo(letra, out var tipo))
        {
            error = $"Prefijo desconocido: '{prefijo}'. Válidos: F, P, T, D, XF, XP, XT, XD.";
            return false;
        }

        // int.TryParse uses the current culture and rejects values beyond Int32, so "99999999999"
        // fails here rather than overflowing.
        if (!int.TryParse(partes[1], out var folio) || folio <= 0)
        {
            error = $"Folio inválido: '{partes[1]}'. Debe ser entero positivo.";
            return false;
        }

        if (esCancelacion)
        {
            if (partes.Length != 3)
            {
                error = "Cancelación requiere usuario: 'XF,<folio>,<usuario>'.";
                return false;
            }

            // The user is parsed only to validate it; the command keeps the trimmed text from
            // partes[2], so "0123" stays "0123" downstream.
            if (!int.TryParse(partes[2], out var usuario) || usuario <= 0)
            {
                error = $"Usuario inválido: '{partes[2]}'. Debe ser la clave numérica positiva del usuario del sistema (Clave_Siete).";
                return false;
            }

            // Cancellation never takes a sandbox token: the third field is always the user.
            comando = new ComandoCli(AccionCli.Cancelar, tipo, folio, partes[2]);
            return true;
        }

        if (partes.Length == 2)
        {
            comando = new ComandoCli(AccionCli.Timbrar, tipo, folio);
            return true;
        }

        // A third field on a stamping command must be a sandbox token; anything else is an error
        // rather than being ignored.
        if (!EsTokenSandbox(partes[2]))
        {
            error = $"Tercer campo inválido para timbrado: '{partes[2]}'. Use uno de: SANDBOX, PRUEBA, PRUEBAS, TEST, S (o 2 campos 'F,<folio>').";
            return false;
        }

        comando = new ComandoCli(AccionCli.Timbrar, tipo, folio, Ambiente: AmbientePacSolicitado.ForzarSandbox);
        return true;
    }

    /// <summary>
    /// Traduce la letra del prefijo (sin la X de cancelación) al tipo de comprobante.
    /// </summary>
    private static bool IntentarMapearTipo(string letra, out TipoComprobante tipo)
    {
        // Matching is ordinal and exact, so callers must pass the already upper-cased letter.
        switch (letra)
        {
            case "F":
                tipo = TipoComprobante.Factura;
                return true;
            case "P":
                tipo = TipoComprobante.Pago;
                return true;
            case "T":
                tipo = TipoComprobante.Traslado;
                return true;
            case "D":
                tipo = TipoComprobante.Documento;
                return true;
            default:
                tipo = default;
                return false;
        }
    }
}
