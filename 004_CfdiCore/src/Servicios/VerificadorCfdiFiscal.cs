using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Cfdi.Core.Sat;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Implementacion del calificador post-recovery. Cruza la tabla espejo (que es
/// la verdad de negocio: ahi decide el repo leyendo _Master->CFDI) con la
/// consulta directa al SAT.
///
/// Usa el repo y el SAT que el timbrador ya resolvio para el emisor. No toma
/// un emisor fijo a proposito: armar este servicio desde la raiz metadata del
/// host (patron de las pruebas en vivo) le daria a la verificacion un emisor
/// que no corresponde al CFDI del lote.
/// </summary>
public sealed class VerificadorCfdiFiscal : IVerificadorCfdiFiscal
{
    private readonly IRepositorioCfdiTimbrado _espejo;
    private readonly IConsultaEstadoSat _sat;
    private readonly ILogger<VerificadorCfdiFiscal> _log;

    public VerificadorCfdiFiscal(
        IRepositorioCfdiTimbrado espejo,
        IConsultaEstadoSat sat,
        ILogger<VerificadorCfdiFiscal> log)
    {
        ArgumentNullException.ThrowIfNull(espejo);
        ArgumentNullException.ThrowIfNull(sat);
        ArgumentNullException.ThrowIfNull(log);
        _espejo = espejo;
        _sat = sat;
        _log = log;
    }

    /// <summary>
    /// Returns Indeterminado on any doubt: blank UUID, read failure, missing row, UUID mismatch,
    /// unusable QR, a SAT error, or an unknown SAT state. Only a clear answer gives Vigente or
    /// Cancelado.
    /// </summary>
    public async Task<VeredictoCfdiFiscal> VerificarAsync(
        TipoComprobante tipo, int folio, string uuid, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(uuid))
            return VeredictoCfdiFiscal.Indeterminado;

        CfdiTimbradoDto? fila;
        try
        {
            fila = await _espejo.ObtenerAsync(tipo, folio, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "No se pudo leer la fila espejo de {Tipo} folio {Folio} para calificar el UUID {Uuid}",
                tipo, folio, uuid);
            return VeredictoCfdiFiscal.Indeterminado;
        }

        if (fila is null)
        {
            _log.LogWarning(
                "{Tipo} folio {Folio}: hay UUID {Uuid} pero la tabla espejo no devuelve fila",
                tipo, folio, uuid);
            return VeredictoCfdiFiscal.Indeterminado;
        }

        // Se comprueba que el UUID sea el que se pidio y no uno heredado.
        if (!string.Equals((fila.Uuid ?? "").Trim(), uuid.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _log.LogWarning(
                "{Tipo} folio {Folio}: el UUID de la fila espejo ({UuidFila}) no empata el consultado ({Uuid})",
                tipo, folio, fila.Uuid, uuid);
            return VeredictoCfdiFiscal.Indeterminado;
        }

        // A row not marked cancelled, or marked cancelled without a cancellation chain, is taken
        // as Vigente without asking the SAT.
        if (!fila.Cancelado || string.IsNullOrWhiteSpace(fila.CadenaCancelacion))
            return VeredictoCfdiFiscal.Vigente;

        var parametros = LeerQr(fila.Qr);
        if (parametros is null)
        {
            _log.LogWarning(
                "{Tipo} folio {Folio}: la fila dice cancelada pero su QR no permite armar la consulta al SAT",
                tipo, folio);
            return VeredictoCfdiFiscal.Indeterminado;
        }

        EstadoSatCfdi estado;
        try
        {
            estado = await _sat
                .ConsultarAsync(parametros.Value.RfcEmisor, parametros.Value.RfcReceptor,
                    parametros.Value.Total, uuid, ct)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex,
                "El SAT no confirmó el estado de {Tipo} folio {Folio} uuid {Uuid}; se trata como indeterminado",
                tipo, folio, uuid);
            return VeredictoCfdiFiscal.Indeterminado;
        }

        _log.LogInformation(
            "SAT para {Tipo} folio {Folio} uuid {Uuid}: {Estado} ({Estatus})",
            tipo, folio, uuid, estado.Estado, estado.EstatusCancelacion);

        return estado.Estado switch
        {
            EstadoSat.Vigente => VeredictoCfdiFiscal.Vigente,
            EstadoSat.Cancelado => VeredictoCfdiFiscal.Cancelado,
            _ => VeredictoCfdiFiscal.Indeterminado
        };
    }

    /// <summary>
    /// Lee del QR los tres parametros que el SAT pide para la consulta del estado:
    /// RFC emisor, RFC receptor y total. Sin los tres no se puede armar el llamado.
    /// </summary>
    internal static (string RfcEmisor, string RfcReceptor, decimal Total)? LeerQr(string? qr)
    {
        if (string.IsNullOrWhiteSpace(qr))
            return null;

        string? re = Parametro(qr, "re");
        string? rr = Parametro(qr, "rr");
        string? tt = Parametro(qr, "tt");

        if (string.IsNullOrWhiteSpace(re) || string.IsNullOrWhiteSpace(rr))
            return null;

        // Invariant culture, so "1234.50" parses the same on any server locale. A missing or
        // non-numeric total gives null.
        if (!decimal.TryParse(tt, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal total))
            return null;

        return (re.Trim(), rr.Trim(), total);
    }

    /// <summary>
    /// Keys are matched trimmed and case-insensitively, and the first match wins. Example:
    /// "...?re=AAA&amp;rr=BBB&amp;tt=10.00" gives re = "AAA". A pair with no key before "=" is
    /// skipped.
    /// </summary>
    private static string? Parametro(string qr, string nombre)
    {
        foreach (var par in qr.Split(['?', '&'], StringSplitOptions.RemoveEmptyEntries))
        {
            int sep = par.IndexOf('=');
            if (sep > 0 && par.AsSpan(0, sep).Trim().Equals(nombre, StringComparison.OrdinalIgnoreCase))
                return Uri.UnescapeDataString(par[(sep + 1)..]);
        }
        return null;
    }
}
