/*
 * Requires UsoCFDI G02 on an Egreso Documento whose receptor RFC is not the public-at-large
 * generic. Its counterpart USO-002 covers the generic case.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Abstractions.Codigos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

public sealed class ReglaUsoCfdiG02ReceptorIdentificable : IReglaSat
{
    private const string RfcPublicoEnGeneral = "XAXX010101000";

    public string Codigo => "CFDI40-D-USO-001";
    public string Descripcion => "NC con receptor identificable exige UsoCFDI=G02.";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Documento &&
        ctx.Documento is not null &&
        string.Equals(ctx.Documento.TipoDeComprobante, TipoComprobanteSat.Egreso, StringComparison.Ordinal) &&
        !string.Equals(ctx.Documento.Receptor.Rfc, RfcPublicoEnGeneral, StringComparison.OrdinalIgnoreCase);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var doc = ctx.Documento!;
        // The comparison is ordinal and case-sensitive, so "g02" fails.
        if (!string.Equals(doc.UsoCFDI, "G02", StringComparison.Ordinal))
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"UsoCFDI '{doc.UsoCFDI}' incorrecto en NC a receptor identificable; debe ser G02.",
                xpath: null,
                datos: new Dictionary<string, object?>
                {
                    ["usoCFDI"] = doc.UsoCFDI,
                    ["rfcReceptor"] = doc.Receptor.Rfc,
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
