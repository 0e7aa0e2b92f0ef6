namespace Cfdi.Core.Pac;

/// <summary>
/// Clasificación de los códigos de rechazo devueltos por el PAC Edicom respecto
/// a su reintentabilidad en <c>CancelarCfdi</c>.
/// </summary>
public static class CodigosRechazoPac
{
    /// <returns>
    /// True si el código (rechazo 305 o 302) permite reintentar la cancelación;
    /// false en cualquier otro caso.
    /// </returns>
    public static bool EsReintentableEnCancelacion(string? codigoErrorPac) =>
        codigoErrorPac is "305" or "302";
}
