using Cfdi.Core.Modelo;
using Cfdi.Core.Rules.Comunes;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Reglas puras para decidir si el comando del menú «Cambiar fecha del CFDI» puede abrirse
/// sobre la selección actual y para validar la fecha nueva capturada por el operador. Sin UI ni
/// E/S (testeable en aislamiento).
/// </summary>
/// <remarks>
/// <para>La edición aplica <b>a toda la selección o a ninguna</b>: todas las filas deben cumplir
/// la regla para que el comando quede habilitado.</para>
/// </remarks>
public static class ReglasCambioFecha
{
    /// <summary>
    /// True si la selección es accionable: no vacía y TODAS las filas están en estado
    /// <see cref="EstadoFiscalCfdi.SinTimbrar"/> y son de un tipo de comprobante admitido
    /// (<see cref="TipoComprobante.Factura"/> o <see cref="TipoComprobante.Pago"/>).
    /// </summary>
    /// <remarks>
    /// Si <b>una</b> fila no cumple, el comando queda inhabilitado (no se provee UI parcial sobre
    /// lotes mezclados).
    /// </remarks>
    public static bool PuedeCambiarFecha(IReadOnlyList<CfdiResumenDto>? seleccion)
    {
        if (seleccion is null || seleccion.Count == 0)
        {
            return false;
        }
        // A single row with another state or type makes the whole result false. Emptiness was
        // already rejected, so All never succeeds vacuously here.
        return seleccion.All(c => c.Estado == EstadoFiscalCfdi.SinTimbrar
            && c.Tipo is TipoComprobante.Factura or TipoComprobante.Pago);
    }

    /// <summary>
    /// Valida una fecha nueva antes de mandar la orden al repo. Devuelve un mensaje accionable
    /// para el operador si la fecha excede el límite SAT de 72h hacia atrás o hacia adelante;
    /// null si pasa.
    /// </summary>
    /// <remarks>
    /// El límite vive en <see cref="ReglaAntiguedadMaxima"/> y se aplica con una comparación
    /// directa de instantes.
    /// </remarks>
    public static string? ValidarFecha(DateTime nueva, DateTime ahora)
    {
        var limite = ReglaAntiguedadMaxima.LimiteSat;

        // Antigüedad: ambos instantes se comparan en las mismas unidades (hora local naive).
        var diff = ahora - nueva;
        // The comparison is strictly greater, so exactly 72h back passes. Example: ahora day 4
        // 10:00 and nueva day 1 09:00 give diff 73h, which is rejected. Nueva day 1 10:00 gives
        // exactly 72h, which is accepted.
        if (diff > limite)
        {
            return
                $"La fecha nueva tiene {diff.TotalHours:F1}h de antigüedad; excede el límite SAT de 72h " +
                "(el PAC la rechazaría con cod=401).";
        }
        // Negating diff checks the future side against the same limit. Nueva 73h after ahora gives
        // -diff = 73h, which is rejected.
        if (-diff > limite)
        {
            return
                $"La fecha nueva está {(-diff).TotalHours:F1}h en el futuro; excede el límite de 72h hacia adelante.";
        }

        return null;
    }
}
