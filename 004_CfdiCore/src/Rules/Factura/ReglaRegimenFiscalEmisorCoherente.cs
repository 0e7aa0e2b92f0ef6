using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-REG-003 — El <c>RegimenFiscal</c> del <c>Emisor</c> debe ser coherente con
/// el tipo de persona derivado del <c>Rfc</c>:
/// <list type="bullet">
///   <item>RFC de 12 posiciones ⇒ persona moral.</item>
///   <item>RFC de 13 posiciones ⇒ persona física.</item>
/// </list>
///
/// <para>
/// El catálogo de régimen fiscal indica a qué tipo de persona aplica cada régimen
/// (<c>"moral"</c>, <c>"fisica"</c> o <c>"ambos"</c>); un régimen desconocido no se evalúa aquí.
/// </para>
/// </summary>
public sealed class ReglaRegimenFiscalEmisorCoherente : IReglaSat
{
    private readonly ICatalogoRegimenFiscal _catalogo;

    public ReglaRegimenFiscalEmisorCoherente(ICatalogoRegimenFiscal catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-REG-003";
    public string Descripcion => "RegimenFiscal del Emisor debe aplicar al tipo de persona derivado del largo del RFC.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura || ctx.Factura is null)
        {
            return false;
        }
        // Solo aplica si el Rfc tiene largo conocido (12 o 13).
        var rfc = ctx.Factura.Emisor.Rfc ?? string.Empty;
        // RFCs of any other length are skipped silently; their format is left to other rules.
        return rfc.Length is 12 or 13;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // Rfc cannot be null here because AplicaA required length 12 or 13.
        var rfc = factura.Emisor.Rfc!;
        // RegimenFiscal is not checked for null before it is passed to the catalogue.
        var regimen = factura.Emisor.RegimenFiscal!;

        // The length is already known to be 12 or 13, so anything that is not 12 is taken to be
        // 13; for example "ABC010101AB1" (12) gives moral.
        var personaDerivada = rfc.Length == 12 ? "moral" : "fisica";
        var aplicaA = _catalogo.AplicaA(regimen);

        // A regime unknown to the catalogue passes here; rejecting it is left to a catalogue rule.
        if (aplicaA is null)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The catalogue values must match "moral", "fisica" or "ambos" exactly, case included, or
        // every regime is reported as incoherent.
        var coherente = string.Equals(aplicaA, "ambos", StringComparison.Ordinal)
                        || string.Equals(aplicaA, personaDerivada, StringComparison.Ordinal);

        if (coherente)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"RegimenFiscal={regimen} aplica a '{aplicaA}' pero RFC Emisor={rfc} es '{personaDerivada}' (largo {rfc.Length}).",
            xpath: "/cfdi:Comprobante/cfdi:Emisor/@RegimenFiscal",
            datos: new Dictionary<string, object>
            {
                ["regimenFiscal"] = regimen,
                ["aplicaA"] = aplicaA,
                ["rfcEmisor"] = rfc,
                ["personaDerivada"] = personaDerivada
            });
    }
}
