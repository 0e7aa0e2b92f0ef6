/*
 * Requires UsoCFDI S01 and receptor regime 616 on an Egreso Documento addressed to the
 * public-at-large generic RFC. It is the complement of USO-001.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Abstractions.Codigos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

public sealed class ReglaUsoCfdiS01PublicoEnGeneral : IReglaSat
{
    private const string RfcPublicoEnGeneral = "XAXX010101000";

    public string Codigo => "CFDI40-D-USO-002";
    public string Descripcion => "NC a público en general exige UsoCFDI=S01 + Régimen=616.";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Documento &&
        ctx.Documento is not null &&
        string.Equals(ctx.Documento.TipoDeComprobante, TipoComprobanteSat.Egreso, StringComparison.Ordinal) &&
        string.Equals(ctx.Documento.Receptor.Rfc, RfcPublicoEnGeneral, StringComparison.OrdinalIgnoreCase);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var doc = ctx.Documento!;
        // The checks run in order and the first failure returns. A wrong regime is only reported
        // once UsoCFDI is correct.
        if (!string.Equals(doc.UsoCFDI, UsoCfdiSat.SinEfectosFiscales, StringComparison.Ordinal))
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"NC al público general exige UsoCFDI=S01; se encontró '{doc.UsoCFDI}'.",
                xpath: null,
                datos: new Dictionary<string, object?>
                {
                    ["usoCFDI"] = doc.UsoCFDI,
                    ["rfcReceptor"] = doc.Receptor.Rfc,
                });
        }
        // Compared ordinally, so a null regime or one with surrounding spaces fails.
        if (!string.Equals(doc.Receptor.RegimenFiscalReceptor, "616", StringComparison.Ordinal))
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"NC al público general exige RegimenFiscal del receptor=616; se encontró '{doc.Receptor.RegimenFiscalReceptor}'.",
                xpath: null,
                datos: new Dictionary<string, object?>
                {
                    ["regimenReceptor"] = doc.Receptor.RegimenFiscalReceptor,
                    ["rfcReceptor"] = doc.Receptor.Rfc,
                });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
