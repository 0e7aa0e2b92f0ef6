/*
 * Checks that the Moneda of every Mercancia in a traslado CFDI with a Carta Porte complement is
 * accepted by the injected currency catalogue. The rule engine is expected to call AplicaA first,
 * and to call Validar only when AplicaA returns true, because Validar dereferences Traslado and
 * CartaPorte with null-forgiving operators. Validar walks the goods in order and returns on the
 * first rejected currency, so it reports at most one failure per document.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// SAT: en Carta Porte, el valor de cada mercancía para el atributo Moneda debe existir
/// en el catálogo de Monedas SAT (c_Moneda).
/// </summary>
public sealed class ReglaCartaPorteMercanciaMoneda : IReglaSat
{
    /// <summary>
    /// Catalogue lookup supplied by the caller. The constructor rejects null, so Validar can call
    /// it without checking.
    /// </summary>
    private readonly ICatalogoMoneda _cat;

    public ReglaCartaPorteMercanciaMoneda(ICatalogoMoneda cat)
    {
        _cat = cat ?? throw new System.ArgumentNullException(nameof(cat));
    }

    public string Codigo => "CFDI40-CP-MER-009";
    public string Descripcion => "Carta Porte: la Moneda de cada mercancía debe existir en c_Moneda.";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado
           && ctx.Traslado is not null
           && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        IReadOnlyList<MercanciaDto> mercancias = ctx.Traslado!.CartaPorte!.Mercancias.Mercancias;

        for (int i = 0; i < mercancias.Count; i++)
        {
            // Moneda may be null and is passed to the catalogue as it is; the catalogue decides
            // whether null counts as existing.
            string? moneda = mercancias[i].Moneda;
            if (!_cat.Existe(moneda))
            {
                // The XPath has no position, so datos identifies the failing item by the
                // zero-based indiceMercancia while the message counts from one: the third item
                // gives '#3' and index 2. A null currency shows as empty quotes in the message and
                // as '(null)' in datos.
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    mensaje:
                        $"Mercancía #{i + 1}: Moneda='{moneda}' no existe en catálogo c_Moneda.",
                    xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@Moneda",
                    datos: new Dictionary<string, object?>
                    {
                        ["indiceMercancia"] = i,
                        ["moneda"] = moneda ?? "(null)",
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
