/*
 * Validates each payment-level transfer against the rate catalogue, passing the tax key, factor
 * type, the fixed kind "Traslado" and the rate. Payments without a tax node are skipped.
 * Validation stops at the first entry the catalogue rejects and returns a fatal result that
 * describes only that entry.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaTasaOCuotaPTrasladoCatalogo : IReglaSat
{
    private readonly ICatalogoTasaOCuota _catalogo;

    public ReglaTasaOCuotaPTrasladoCatalogo(ICatalogoTasaOCuota catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-IMP-003";
    public string Descripcion => "TrasladosP: combinación (Impuesto, TipoFactor, TasaOCuota) válida según c_TasaOCuota.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies only when some payment's tax node has a non-empty transfer list; a null node or null
    /// list does not count.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
           && ctx.Pago is not null
           && ctx.Pago.Pagos.Any(p => p.ImpuestosP?.TrasladosP is { Count: > 0 });

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            if (p.ImpuestosP is null) continue;

            // Unlike the withholding rule, every entry is looked up, including one with a null
            // rate. Whether that passes depends on how the catalogue treats a null rate.
            for (int k = 0; k < p.ImpuestosP.TrasladosP.Count; k++)
            {
                ImpuestoDto imp = p.ImpuestosP.TrasladosP[k];
                // Solo falla si la combinación NO existe en el catálogo
                if (!_catalogo.EsCombinacionValida(imp.Clave, imp.TipoFactor, "Traslado", imp.TasaOCuota))
                {
                    // Trailing zeros are trimmed, so 0.080000 prints as "0.08"; a null rate prints
                    // as "null".
                    string tasa = imp.TasaOCuota?.ToString("0.######") ?? "null";
                    // Returns immediately, so a second bad transfer in the same or a later payment
                    // is reported only after this one is corrected.
                    return ResultadoRegla.Falla(
                        Codigo,
                        SeveridadPorDefecto,
                        $"Pago #{i + 1}, Traslado #{k + 1}: combinación inválida en c_TasaOCuota " +
                        $"(Impuesto='{imp.Clave}', TipoFactor='{imp.TipoFactor}', TasaOCuota='{tasa}').",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"]    = i + 1,
                            ["indiceTraslado"] = k + 1,
                            ["clave"]         = imp.Clave,
                            ["tipoFactor"]    = imp.TipoFactor,
                            ["tasaOCuota"]    = tasa,
                        });
                }
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
