namespace Cfdi.Core.Modelo;

/// <summary>Desenlace de un intento de timbrado (ver <c>ResultadoTimbrado</c>).</summary>
public enum EstadoTimbrado
{
    Exitoso,
    FalloValidacion,
    FalloSellado,
    FalloPac,
    FalloPersistencia,
    ErrorInterno,
    YaTimbrado,
    EnProceso,
    RequiereRevision,
}
