/*
 * Checks every tax line on a factura against the injected rate catalog. For each line it asks
 * whether the combination of tax key, factor type, transfer-or-withholding kind and rate is
 * allowed. Validar passes each concept's transfers and withholdings, then the header transfers,
 * through ValidarLista, which appends one text entry per rejected line to a shared list. The rule
 * fails Fatal with all entries joined by " | " and only their count in datos.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaTasaOCuotaValidaPorImpuesto : IReglaSat
{
    private readonly ICatalogoTasaOCuota _catalogo;

    public ReglaTasaOCuotaValidaPorImpuesto(ICatalogoTasaOCuota catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-F-IMP-008";

    public string Descripcion => "Combinación (Impuesto, TipoFactor, Tipo, TasaOCuota) debe ser válida según c_TasaOCuota.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        // Unlike the withholding rules, this applies to any factura, even one without concepts; a
        // factura with no tax lines at all returns Ok.
        return ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        var fallas = new List<string>();

        for (var i = 0; i < factura.Conceptos.Count; i++)
        {
            ValidarLista(factura.Conceptos[i].ImpuestosTrasladados, "Traslado", $"Concepto[{i}].Traslado", fallas);
            ValidarLista(factura.Conceptos[i].ImpuestosRetenidos, "Retencion", $"Concepto[{i}].Retencion", fallas);
        }

        // Los traslados totales del comprobante (Impuestos.Trasladados, con su propia Tasa/Cuota)
        // siguen las mismas reglas de asociación c_TasaOCuota que los traslados por concepto.
        ValidarLista(factura.Impuestos.Trasladados, "Traslado", "Comprobante.Trasladado", fallas);

        if (fallas.Count == 0)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"Hay {fallas.Count} combinación(es) inválida(s): " + string.Join(" | ", fallas),
            xpath: "/cfdi:Comprobante//cfdi:Impuesto",
            datos: new Dictionary<string, object?>
            {
                ["cantidadFallas"] = fallas.Count,
            });
    }

    /// <summary>
    /// tipo is the literal "Traslado" or "Retencion" handed to the catalog, while contexto only
    /// labels the entry; header withholdings are never passed through here.
    /// </summary>
    private void ValidarLista(
        IReadOnlyList<ImpuestoDto> lista,
        string tipo,
        string contexto,
        List<string> fallas)
    {
        for (var i = 0; i < lista.Count; i++)
        {
            var item = lista[i];
            if (!_catalogo.EsCombinacionValida(item.Clave, item.TipoFactor, tipo, item.TasaOCuota))
            {
                // The rate is printed with up to six decimals and no trailing zeros, so 0.160000
                // shows as 0.16, and a missing rate shows as null.
                var tasaTexto = item.TasaOCuota?.ToString("0.######") ?? "null";
                fallas.Add(
                    $"{contexto}[{i}]: ({item.Clave}, {item.TipoFactor}, {tipo}, {tasaTexto}) no permitida.");
            }
        }
    }
}
