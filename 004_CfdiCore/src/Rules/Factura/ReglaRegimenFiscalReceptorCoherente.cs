using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-REG-004 — El <c>RegimenFiscalReceptor</c> debe ser coherente con el tipo
/// de persona derivado del <c>Receptor.Rfc</c>:
/// <list type="bullet">
///   <item>RFC de 12 ⇒ persona moral.</item>
///   <item>RFC de 13 ⇒ persona física.</item>
/// </list>
///
/// <para>
/// <c>XAXX010101000</c> (genérico nacional) y <c>XEXX010101000</c> (genérico extranjero)
/// se ignoran acá: los filtra <see cref="ReglaRegimenFiscalReceptorGenericos"/> con su
/// lógica especial (sólo acepta que el régimen sea <c>"616"</c>).
/// </para>
/// </summary>
public sealed class ReglaRegimenFiscalReceptorCoherente : IReglaSat
{
    private const string RfcGenericoNacional = "XAXX010101000";
    private const string RfcGenericoExtranjero = "XEXX010101000";

    private readonly ICatalogoRegimenFiscal _catalogo;

    public ReglaRegimenFiscalReceptorCoherente(ICatalogoRegimenFiscal catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-REG-004";
    public string Descripcion => "RegimenFiscalReceptor debe aplicar al tipo de persona del RFC receptor (XAXX/XEXX bypass).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura || ctx.Factura is null)
        {
            return false;
        }
        var rfc = ctx.Factura.Receptor.Rfc ?? string.Empty;
        // The generic RFCs are 13 characters long and would be treated as fisica, so they are
        // excluded before the length test and handled by REG-005.
        if (rfc == RfcGenericoNacional || rfc == RfcGenericoExtranjero)
        {
            return false; // delegado a REG-005
        }
        return rfc.Length is 12 or 13;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var rfc = factura.Receptor.Rfc!;
        // RegimenFiscalReceptor is assumed present; it is not checked for null before it is passed
        // to the catalogue.
        var regimen = factura.Receptor.RegimenFiscalReceptor!;

        var personaDerivada = rfc.Length == 12 ? "moral" : "fisica";
        var aplicaA = _catalogo.AplicaA(regimen);

        // An unknown regime code passes this rule silently.
        if (aplicaA is null)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        var coherente = string.Equals(aplicaA, "ambos", StringComparison.Ordinal)
                        || string.Equals(aplicaA, personaDerivada, StringComparison.Ordinal);

        if (coherente)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"RegimenFiscalReceptor={regimen} aplica a '{aplicaA}' pero RFC Receptor={rfc} es '{personaDerivada}' (largo {rfc.Length}).",
            xpath: "/cfdi:Comprobante/cfdi:Receptor/@RegimenFiscalReceptor",
            datos: new Dictionary<string, object>
            {
                ["regimenFiscalReceptor"] = regimen,
                ["aplicaA"] = aplicaA,
                ["rfcReceptor"] = rfc,
                ["personaDerivada"] = personaDerivada
            });
    }
}
