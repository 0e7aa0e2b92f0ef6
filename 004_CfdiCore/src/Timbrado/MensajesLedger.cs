using System;
using System.Globalization;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Timbrado;

// Mensajes que orientan al operador en el CLI. El CLI hoy logea solo el mensaje de la excepción,
// así que cada mensaje incluye la instrucción exacta a ejecutar.
public static class MensajesLedger
{
    // Token que el CLI espera para el tipo de comprobante.
    public static string TokenCli(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura    => "F",
        TipoComprobante.Pago       => "P",
        TipoComprobante.Traslado   => "T",
        TipoComprobante.Documento  => "D",
        _ => throw new ArgumentOutOfRangeException(nameof(tipo), tipo, "Tipo no soportado en el CLI.")
    };

    // Escalada a revisión: el sistema no tiene evidencia y no duplica a ciegas.
    public static string Revision(TipoComprobante tipo, int folio)
    {
        // Resolving the token first makes an unsupported type throw before any message is built,
        // so the printed commands are never given an invalid type token.
        var tok = TokenCli(tipo);
        // Offers exactly two exits: --fallido frees the folio for re-stamping, --timbrado records
        // the UUID the tax authority already holds.
        return $"Folio {folio} requiere revisión manual antes de timbrar: el sistema no tiene "
             + "evidencia de si el SAT ya lo timbró, y adivinar arriesga un CFDI duplicado. Verifique el folio en el portal del SAT (Consulta CFDI) y destrábelo con uno de estos dos comandos: "
             + $"'cfdi recovery resolver {tok} {folio} --fallido' si el SAT NO lo tiene (queda listo para re-timbrar), "
             + $"o 'cfdi recovery resolver {tok} {folio} --timbrado <uuid>' si el SAT SÍ lo tiene.";
    }

    // El ledger está en CANCELADO: no se re-timbra jamás. No se dice "liberar": confunde con --fallido.
    public static string Cancelado(TipoComprobante tipo, int folio)
    {
        // Cancelled is terminal, so the only way forward is a new folio linked with relation type
        // 04; re-stamping this one is never suggested.
        var tok = TokenCli(tipo);
        return $"Folio {folio} está CANCELADO (estado terminal del ledger); no se puede re-timbrar. " +
               $"Emita un folio NUEVO y relaciónelo al cancelado con TipoRelacion 04 (sustitución): " +
               $"'cfdi timbrar {tok} <folio-nuevo> --relacionado-folio {folio} --tipo-relacion 04'.";
    }

    // Otro intento está vivo: NO timbrar (la regla de las 2h del SAT) y esperar a que su lease caduque.
    public static string EnProceso(TipoComprobante tipo, int folio, int? segundosRestantes)
    {
        // A null, zero or negative remainder falls back to a vague wait, so the text never
        // promises "in 0 seconds" or a negative count.
        var espera = segundosRestantes is > 0 ? $"en {segundosRestantes} segundos" : "en unos minutos";
        return $"Folio {folio} está EN PROCESO por otro intento de timbrado que sigue vivo; no se re-timbra "
             + $"para no duplicarlo ante el SAT. Vuelva a intentarlo {espera}: si el otro intento murió, el "
             + "sistema lo retoma solo.";
    }

    // Timbrado reconocido (el PAC devolvió el UUID) pero el ERP no aceptó guardarlo.
    // Mandar re-timbrar crea un CFDI DUPLICADO ante el SAT: el camino seguro es reintentar el MISMO
    // folio, que recupera el XML sin volver a timbrar. El operador debe poder actuar desde el CLI.
    public static string TimbradoSinGuardar(TipoComprobante tipo, int folio, string uuid, string detalle)
        => $"{TipoProcesoTexto(tipo)} {folio.ToString("N0", CultureInfo.InvariantCulture)} "
         + $"ya está timbrado ante el SAT (UUID {uuid}), pero el XML no quedó guardado en el ERP: {detalle}. "
         + "NO lo vuelva a timbrar con otro folio: al reintentar este mismo folio el sistema recupera el XML del PAC y lo guarda; si sigue fallando, corra 'cfdi recovery backfill'.";

    /// <summary>
    /// Unlike TokenCli, unknown types get a generic label instead of throwing, because this text
    /// goes into an error message that must still be produced. For example, folio 12345 renders as
    /// "12,345" with the invariant culture.
    /// </summary>
    private static string TipoProcesoTexto(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura   => "La Factura",
        TipoComprobante.Pago      => "El Pago",
        TipoComprobante.Traslado  => "El Traslado",
        TipoComprobante.Documento => "La Nota de Crédito",
        _                         => "El folio"
    };
}
