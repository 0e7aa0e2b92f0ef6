using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// Valida que el UsoCFDI declarado esté admitido para el RegimenFiscalReceptor según
/// <see cref="ICatalogoUsoCfdi"/> (Anexo 20 c_UsoCFDI). Bypass cuando el RFC es genérico
/// público (XAXX) o extranjero sin RFC (XEXX) — en esos casos la elección del régimen no aplica.
/// </summary>
public sealed class ReglaUsoCfdiSegunRegimenReceptor : IReglaSat
{
    /// <summary>
    /// These values are repeated from the recipient-kind rule; keep both copies the same.
    /// </summary>
    private const string RfcGenericoNacional = "XAXX010101000";
    private const string RfcGenericoExtranjero = "XEXX010101000";

    private readonly ICatalogoUsoCfdi _catUso;

    public ReglaUsoCfdiSegunRegimenReceptor(ICatalogoUsoCfdi catUso)
    {
        ArgumentNullException.ThrowIfNull(catUso);
        _catUso = catUso;
    }

    public string Codigo => "CFDI40-F-USO-003";
    public string Descripcion => "UsoCFDI admitido para el RegimenFiscalReceptor según c_UsoCFDI (XAXX/XEXX bypass).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Advertencia;

    /// <summary>
    /// The generic-RFC bypass is done here rather than in Validar, so for XAXX/XEXX the rule is
    /// never run and produces no result.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura || ctx.Factura is null) return false;
        // A null RFC becomes empty, is not generic, and so the rule still applies.
        var rfcReceptor = ctx.Factura.Receptor.Rfc ?? string.Empty;
        return rfcReceptor is not RfcGenericoNacional
                          and not RfcGenericoExtranjero;
    }

    /// <summary>
    /// The decision and the result, including a failure at Advertencia severity, come entirely from
    /// EvaluadorUsoRegimen.
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        return EvaluadorUsoRegimen.Evaluar(
            _catUso, Codigo, SeveridadPorDefecto, f.UsoCFDI, f.Receptor.RegimenFiscalReceptor);
    }
}
