/*
 * Abandons a pending cancellation in the tracking log. It trims and checks the note, loads the
 * row, applies the pure domain rule with the configured threshold, then runs the repository's
 * abandon and logs an ABANDONO event only if that succeeds. The threshold is read once, at
 * construction.
 */
using System.Globalization;
using Cfdi.Core.Configuracion;
using Cfdi.Core.Modelo;
using Cfdi.Core.Persistencia;
using Microsoft.Extensions.Options;

namespace Cfdi.Core.Servicios;

/// <summary>Abandono operado sobre la bitácora con la regla pura de dominio.</summary>
public sealed class ServicioAbandonoCancelacion : IServicioAbandonoCancelacion
{
    private readonly IRepositorioSeguimientoCancelacion _bitacora;
    private readonly int _umbral;

    public ServicioAbandonoCancelacion(
        IRepositorioSeguimientoCancelacion bitacora,
        IOptions<OpcionesSeguimientoCancelacion> opciones)
    {
        _bitacora = bitacora;
        _umbral = opciones.Value.IntentosConfirmacionFallidosParaAbandonar;
    }

    public async Task<ResultadoAbandono> AbandonarAsync(TipoComprobante tipo, int folio,
        int usuario, string nota, CancellationToken ct = default)
    {
        // A null note counts as empty, so null or whitespace-only notes are rejected before any
        // repository call.
        nota = (nota ?? string.Empty).Trim();
        if (nota.Length == 0)
            return new ResultadoAbandono(false, false,
                "La nota es obligatoria para abandonar.", null);

        var fila = await _bitacora.ObtenerAsync(tipo, folio, ct).ConfigureAwait(false);
        // This is the only path that sets SinFila to true.
        if (fila is null)
            return new ResultadoAbandono(false, true,
                "La bitácora de cancelaciones no tiene este comprobante.", null);

        // Counts are formatted with N0 under the invariant culture, so 1500 shows as "1,500".
        if (!ReglaAbandonoCancelacion.PuedeAbandonar(
                fila.Estado, fila.IntentosConfirmacionFallidos, _umbral))
            return new ResultadoAbandono(false, false,
                $"No se puede abandonar en estado {MapeoEstadoSeguimiento.ATexto(fila.Estado)} " +
                $"(confirmaciones fallidas {fila.IntentosConfirmacionFallidos.ToString("N0", CultureInfo.InvariantCulture)}, " +
                $"se exigen {_umbral.ToString("N0", CultureInfo.InvariantCulture)} si está Confirmable).",
                fila.Estado);

        // The repository also gets the threshold; false means the row changed after it was read,
        // and the state from that earlier read is returned.
        if (!await _bitacora.AbandonarAsync(tipo, folio, usuario, nota, _umbral, ct).ConfigureAwait(false))
            return new ResultadoAbandono(false, false,
                "La fila cambió de estado mientras se abandonaba; no se tocó.", fila.Estado);

        // The previous state comes from the earlier read, not from the update.
        await _bitacora.RegistrarEventoAsync(tipo, folio, "ABANDONO",
            anterior: fila.Estado,
            nuevo: EstadoSeguimientoCancelacion.Abandonada,
            satEstado: null, usuario: usuario, detalle: nota, ct: ct).ConfigureAwait(false);

        return new ResultadoAbandono(true, false,
            "Abandonada.", EstadoSeguimientoCancelacion.Abandonada);
    }
}
