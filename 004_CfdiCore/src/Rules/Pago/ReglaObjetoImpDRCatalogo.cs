/*
 * Checks each related document's ObjetoImpDR against an injected tax-object catalog. It scans
 * payments and then their documents in order, and fails on the first code that is blank or absent.
 * AplicaA limits the rule to Pago CFDIs with at least one related document. The catalog supplied
 * at construction is the rule's only state.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// Regla CFDI40-P-DR-010: <c>DocumentoRelacionado.ObjetoImpDR</c> debe existir en el
/// catálogo c_ObjetoImp.
/// </summary>
public sealed class ReglaObjetoImpDRCatalogo : IReglaSat
{
    private readonly ICatalogoObjetoImp _catalogo;

    public ReglaObjetoImpDRCatalogo(ICatalogoObjetoImp catalogo)
    {
        // A null catalog is refused at construction, so Existe can be called unconditionally in
        // Validar.
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-DR-010";
    public string Descripcion => "ObjetoImpDR debe existir en c_ObjetoImp.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago
        && ctx.Pago is not null
        && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            var individual = pago.Pagos[i];
            for (var j = 0; j < individual.DocumentosRelacionados.Count; j++)
            {
                var dr = individual.DocumentosRelacionados[j];
                // The blank test runs first, so null or whitespace codes fail without being looked
                // up; a null code is then recorded as "(null)" in the data.
                if (string.IsNullOrWhiteSpace(dr.ObjetoImpDR) || !_catalogo.Existe(dr.ObjetoImpDR))
                {
                    return ResultadoRegla.Falla(
                        Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{j + 1}: ObjetoImpDR '{dr.ObjetoImpDR}' no existe en catálogo c_ObjetoImp.",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"] = j + 1,
                            ["objetoImpDR"] = dr.ObjetoImpDR ?? "(null)"
                        });
                }
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
