/*
 * Verifies that every tax key exists in the injected tax catalog, covering each concept's
 * traslados and retenciones as well as the invoice-level transferred and withheld lists.
 * ValidarLista fills one shared message list for each of the four kinds of list. A single Fatal
 * result then reports how many keys failed, with their labels.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-006: todo Impuesto.Clave (Traslado o Retención) debe estar en c_Impuesto.
/// c_Impuesto: 001=ISR, 002=IVA, 003=IEPS.
/// </summary>
public sealed class ReglaImpuestoCatalogo : IReglaSat
{
    private readonly ICatalogoImpuesto _catalogo;

    public ReglaImpuestoCatalogo(ICatalogoImpuesto catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-IMP-006";
    public string Descripcion => "Impuesto.Clave debe existir en c_Impuesto del SAT (001/002/003).";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies to every invoice, including one with no concepts, because the invoice-level lists
    /// are still checked.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        var fallas = new List<string>();

        for (var ci = 0; ci < f.Conceptos.Count; ci++)
        {
            var c = f.Conceptos[ci];
            ValidarLista(c.ImpuestosTrasladados, $"Concepto[{ci}].Traslado", fallas);
            ValidarLista(c.ImpuestosRetenidos, $"Concepto[{ci}].Retencion", fallas);
        }

        // También validamos los impuestos globales del Comprobante
        ValidarLista(f.Impuestos.Trasladados, "Comprobante.Trasladado", fallas);
        ValidarLista(f.Impuestos.Retenidos, "Comprobante.Retenido", fallas);

        if (fallas.Count == 0)
            return ResultadoRegla.Ok(Codigo);

        // Only the count goes into the data dictionary; the individual keys and their positions
        // appear only in the message text.
        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Hay {fallas.Count} impuesto(s) con clave fuera de catálogo: {string.Join(" | ", fallas)}",
            "/cfdi:Comprobante//cfdi:Impuesto/@Impuesto",
            new Dictionary<string, object?> { ["cantidadFallas"] = fallas.Count });
    }

    /// <summary>
    /// Appends one message for each key the catalog does not recognize, labelled with the caller's
    /// prefix and the index in that list, e.g. "Concepto[0].Traslado[1]". An empty list adds
    /// nothing.
    /// </summary>
    private void ValidarLista(IReadOnlyList<ImpuestoDto> lista, string contexto, List<string> fallas)
    {
        for (var i = 0; i < lista.Count; i++)
        {
            var clave = lista[i].Clave;
            if (!_catalogo.Existe(clave))
                fallas.Add($"{contexto}[{i}]: clave '{clave}' no existe en c_Impuesto.");
        }
    }
}
