/*
 * Accepts a factura only when its TipoDeComprobante is exactly "I" or "E"; otherwise it returns
 * Fatal with the offending value.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaTipoComprobanteFactura : IReglaSat
{
    /// <summary>
    /// This is an ordinal set, so lowercase "i" or "e" is rejected.
    /// </summary>
    private static readonly HashSet<string> TiposPermitidos =
        new(StringComparer.Ordinal) { "I", "E" };

    public string Codigo => "CFDI40-F-TIPO-001";

    public string Descripcion => "Factura debe tener TipoDeComprobante 'I' o 'E' case-sensitive.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // A null type becomes the empty string, which is not in the set, so it fails and the
        // message shows ''.
        var tipo = ctx.Factura!.TipoDeComprobante ?? string.Empty;

        if (TiposPermitidos.Contains(tipo))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"TipoDeComprobante '{tipo}' no es válido para Factura. Esperado 'I' o 'E'.",
            xpath: "/cfdi:Comprobante/@TipoDeComprobante",
            datos: new Dictionary<string, object?> { ["tipoDeComprobante"] = tipo });
    }
}
