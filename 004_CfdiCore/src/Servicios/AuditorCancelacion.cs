/*
 * Classifies a cancellation by checking the SAT status first (not found, then cancelled, then
 * cancellation in progress) and only then the ERP and CFDI cancel flags.
 */
using Cfdi.Core.Sat;

namespace Cfdi.Core.Servicios;

public static class AuditorCancelacion
{
    public static ClasificacionCancelacion Clasificar(
        bool canceladoErp,
        bool canceladoCfdi,
        EstadoSatCfdi sat)
    {
        ArgumentNullException.ThrowIfNull(sat);
        if (sat.Estado == EstadoSat.NoEncontrado)
            return ClasificacionCancelacion.NoEncontrado;
        // If SAT shows the CFDI cancelled but canceladoCfdi is false, the result is AcuseFaltante.
        if (sat.Estado == EstadoSat.Cancelado)
            return canceladoCfdi
                ? ClasificacionCancelacion.Conforme
                : ClasificacionCancelacion.AcuseFaltante;
        if (EstaEnProceso(sat.EstatusCancelacion))
            return ClasificacionCancelacion.EnProceso;
        // Cancelled locally while SAT still shows it active.
        if (canceladoErp || canceladoCfdi)
            return ClasificacionCancelacion.ExposicionLegal;
        return ClasificacionCancelacion.Conforme;
    }

    /// <summary>
    /// A null status counts as not in progress; otherwise the match is case-insensitive anywhere in
    /// the text.
    /// </summary>
    private static bool EstaEnProceso(string? estatusCancelacion)
        => estatusCancelacion is not null &&
           estatusCancelacion.Trim().Contains("En proceso", StringComparison.OrdinalIgnoreCase);
}
