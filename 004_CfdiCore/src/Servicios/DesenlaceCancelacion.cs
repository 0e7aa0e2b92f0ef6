namespace Cfdi.Core.Servicios;

/// <summary>
/// Clasifica el resultado de la fachada de cancelación en su <see cref="TipoDesenlaceCancelacion"/>.
/// </summary>
public static class DesenlaceCancelacion
{
    public static TipoDesenlaceCancelacion De(ResultadoFachadaCancelacion resultado)
    {
        ArgumentNullException.ThrowIfNull(resultado);

        if (resultado.Aceptada) return TipoDesenlaceCancelacion.Cancelada;
        if (resultado.NoSeLlamoAlPac) return TipoDesenlaceCancelacion.NoEnviada;
        // The PAC reports the SAT's cancelStatus in the message of an unconfirmed cancellation.
        if (resultado.Mensaje.IndexOf("En proceso", StringComparison.OrdinalIgnoreCase) >= 0)
            return TipoDesenlaceCancelacion.EnProceso;
        if (resultado.FalloTransiente) return TipoDesenlaceCancelacion.SinConfirmar;
        return TipoDesenlaceCancelacion.Rechazada;
    }
}
