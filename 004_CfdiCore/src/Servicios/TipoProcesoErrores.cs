using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Unknown enum values fall back to ToString(), so a new type still logs a readable name instead of
/// throwing.
/// </summary>
public static class TipoProcesoErrores
{
    /// <summary>
    /// Texto del tipo de comprobante tal como se guarda en Logs_TimbradoErrores.TipoProceso.
    /// </summary>
    public static string Texto(TipoComprobante tipo) => tipo switch
    {
        TipoComprobante.Factura => "Factura",
        TipoComprobante.Pago => "Pago",
        TipoComprobante.Documento => "Documento",
        TipoComprobante.Traslado => "Traslado",
        _ => tipo.ToString()
    };
}
