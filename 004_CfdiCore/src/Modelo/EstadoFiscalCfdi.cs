namespace Cfdi.Core.Modelo;

/// <summary>Estado fiscal de un comprobante tal como lo deriva la supervisión.</summary>
public enum EstadoFiscalCfdi
{
    SinTimbrar,
    Vigente,
    Cancelado,
}
