using Cfdi.Core.Modelo;

namespace Cfdi.Cli.Cli;

/// <summary>
/// Traduce el resultado del seguimiento de cancelación a un código de salida del proceso.
/// Pura: sin DI/IO.
/// </summary>
internal static class ExitSeguimientoCancelacion
{
    /// <param name="exito">El orquestador confirmó la consulta con éxito (Ok).</param>
    /// <param name="falloSistemico">Excepción sistémica (BD/PAC/arranque/config).</param>
    /// <param name="estadoFinal">Estado confirmado de la fila tras UPDATE; null sin fila.</param>
    /// <param name="noEnviada">La bitácora de salida no pudo confirmar el envío al PAC.</param>
    public static int Mapear(
        bool exito,
        bool falloSistemico,
        EstadoSeguimientoCancelacion? estadoFinal,
        bool noEnviada = false)
    {
        // Checks are ordered: success beats everything, an unsent request (10) beats a systemic
        // failure (30).
        if (exito) return 0;
        if (noEnviada) return 10;
        if (falloSistemico) return 30;
        // Requested (pending) or in-process rows give 43 (retry later); any other state, including no row,
        // gives 44.
        return estadoFinal is EstadoSeguimientoCancelacion.Solicitada or EstadoSeguimientoCancelacion.EnProceso
            ? 43
            : 44;
    }
}
