namespace Cfdi.Core.Abstractions.Codigos;

/// <summary>Claves SAT de <c>TipoDeComprobante</c>.</summary>
public static class TipoComprobanteSat
{
    public const string Egreso = "E";
}
