/*
 * Checks each concept of a factura against an injected ObjetoImp catalog and reports every miss in
 * one result. AplicaA admits only facturas with at least one concept, so Validar can dereference
 * ctx.Factura directly. Validar fills a message list and a structured detail list together, one
 * entry each per failing concept. It then returns Ok when none failed, or a single Fatal Falla
 * otherwise.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-OBJ-001 — <c>Concepto@ObjetoImp</c> debe pertenecer al catálogo
/// <c>c_ObjetoImp</c>. SAT validation list:
/// "ObjetoImp de cada concepto debe pertenecer al catálogo c_ObjetoImp."
/// </summary>
public sealed class ReglaObjetoImpCatalogo : IReglaSat
{
    private readonly ICatalogoObjetoImp _catalogo;

    public ReglaObjetoImpCatalogo(ICatalogoObjetoImp catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-OBJ-001";
    public string Descripcion => "ObjetoImp de cada concepto debe pertenecer al catálogo c_ObjetoImp.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Validar depends on this gate, because it assumes Factura is non-null without checking.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.Conceptos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();
        var detalle = new List<Dictionary<string, object>>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            var c = factura.Conceptos[i];
            // A null or empty ObjetoImp is passed to the catalog as it is, and the catalog's
            // Existe answer alone decides whether the concept fails.
            if (!_catalogo.Existe(c.ObjetoImp))
            {
                // A missing key reads (ausente) in the message but is stored as an empty string in
                // the detail map.
                var valor = string.IsNullOrEmpty(c.ObjetoImp) ? "(ausente)" : c.ObjetoImp;
                fallas.Add($"Concepto[{i}] '{c.Descripcion}': ObjetoImp='{valor}' no está en el catálogo.");
                detalle.Add(new Dictionary<string, object>
                {
                    ["indice"] = i,
                    ["descripcion"] = c.Descripcion,
                    ["objetoImp"] = c.ObjetoImp ?? string.Empty,
                });
            }
        }

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Example: if concepts 0 and 2 fail, the message gives the count 2 followed by both
        // entries joined by ' | ', and cantidadFallas is 2.
        return ResultadoRegla.Falla(
            codigoRegla: Codigo,
            severidad: SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} concepto(s) con ObjetoImp fuera del catálogo: " + string.Join(" | ", fallas),
            xpath: "/cfdi:Comprobante/cfdi:Conceptos/cfdi:Concepto/@ObjetoImp",
            datos: new Dictionary<string, object>
            {
                ["cantidadFallas"] = fallas.Count,
                ["fallas"] = detalle,
                ["catalogo"] = _catalogo.Nombre,
                ["totalEntradasCatalogo"] = _catalogo.TotalEntradas
            });
    }
}
