/*
 * Checks, for any Documento whose receptor is not one of the two generic RFCs, that UsoCFDI is
 * admitted for RegimenFiscalReceptor. The catalogue check itself is delegated to
 * EvaluadorUsoRegimen with the injected c_UsoCFDI catalogue. Unlike USO-001 and USO-002, the rule
 * does not filter on Egreso.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Abstractions.Codigos;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Documento;

/// <summary>
/// D-USO-003 — Para un Documento, el UsoCFDI debe estar admitido para el
/// RegimenFiscalReceptor según el catálogo c_UsoCFDI. Los RFC genéricos
/// XAXX/XEXX se omiten.
/// </summary>
public sealed class ReglaUsoCfdiSegunRegimenReceptorDocumento : IReglaSat
{
    private const string RfcGenericoNacional = "XAXX010101000";
    private const string RfcGenericoExtranjero = "XEXX010101000";

    private readonly ICatalogoUsoCfdi _catUso;

    public ReglaUsoCfdiSegunRegimenReceptorDocumento(ICatalogoUsoCfdi catUso)
    {
        ArgumentNullException.ThrowIfNull(catUso);
        _catUso = catUso;
    }

    public string Codigo => "CFDI40-D-USO-003";
    public string Descripcion => "UsoCFDI admitido para el RegimenFiscalReceptor según c_UsoCFDI (XAXX/XEXX bypass).";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    /// <summary>
    /// Unlike the other Documento rules shown, a mismatch here is only a warning.
    /// </summary>
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Advertencia;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Documento || ctx.Documento is null) return false;
        // A null RFC becomes empty, so the rule applies. The comparison is exact and
        // case-sensitive, so lowercase generic RFCs are not bypassed.
        var rfc = ctx.Documento.Receptor.Rfc ?? string.Empty;
        return rfc != RfcGenericoNacional && rfc != RfcGenericoExtranjero;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var doc = ctx.Documento!;
        // The rule code and severity are passed along so the result is reported under this rule.
        return EvaluadorUsoRegimen.Evaluar(
            _catUso,
            Codigo,
            SeveridadPorDefecto,
            doc.UsoCFDI,
            doc.Receptor.RegimenFiscalReceptor);
    }
}
