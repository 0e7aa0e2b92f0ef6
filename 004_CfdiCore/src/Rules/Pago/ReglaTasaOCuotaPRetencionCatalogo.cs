/*
 * Validates each payment-level withholding against the rate catalogue, passing the tax key, factor
 * type, the fixed kind "Retencion" and the rate. Payments without a tax node are skipped. Entries
 * with no rate are never looked up. The first rejected entry ends validation with a fatal result
 * that names its payment and position, so any later problems go unreported.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaTasaOCuotaPRetencionCatalogo : IReglaSat
{
    private readonly ICatalogoTasaOCuota _catalogo;

    public ReglaTasaOCuotaPRetencionCatalogo(ICatalogoTasaOCuota catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-IMP-004";
    public string Descripcion => "RetencionesP: combinación (Impuesto, TipoFactor, TasaOCuota) válida según c_TasaOCuota.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies only when some payment has a tax node whose withholding list holds at least one
    /// entry; a null tax node or null list does not match the pattern.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
           && ctx.Pago is not null
           && ctx.Pago.Pagos.Any(p => p.ImpuestosP?.RetencionesP is { Count: > 0 });

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            // A payment with no tax node contributes nothing, so other payments are still checked.
            if (p.ImpuestosP is null) continue;

            for (int k = 0; k < p.ImpuestosP.RetencionesP.Count; k++)
            {
                ImpuestoDto imp = p.ImpuestosP.RetencionesP[k];
                // A missing rate passes without a catalogue lookup. Only entries that carry a rate
                // can fail here.
                if (imp.TasaOCuota is not null
                    && !_catalogo.EsCombinacionValida(imp.Clave, imp.TipoFactor, "Retencion", imp.TasaOCuota))
                {
                    string tasa = imp.TasaOCuota?.ToString("0.######") ?? "null";
                    // Returns on the first invalid entry. The data dictionary carries one-based
                    // positions, so the second withholding of the first payment is reported as
                    // pago 1, retención 2.
                    return ResultadoRegla.Falla(
                        Codigo,
                        SeveridadPorDefecto,
                        $"Pago #{i + 1}, Retención #{k + 1}: combinación inválida en c_TasaOCuota " +
                        $"(Impuesto='{imp.Clave}', TipoFactor='{imp.TipoFactor}', TasaOCuota='{tasa}').",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"]      = i + 1,
                            ["indiceRetencion"] = k + 1,
                            ["clave"]           = imp.Clave,
                            ["tipoFactor"]      = imp.TipoFactor,
                            ["tasaOCuota"]      = tasa,
                        });
                }
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
