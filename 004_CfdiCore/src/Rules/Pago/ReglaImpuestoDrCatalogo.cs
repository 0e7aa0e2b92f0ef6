/*
 * Checks that the tax key of every TrasladoDR and RetencionDR in every related document of every
 * payment exists in the injected c_Impuesto catalog. Unlike the balance rule, it collects every
 * failure and reports them all in a single Fatal result: the messages are joined with " | " for
 * the text, and the list itself goes in datos.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-DR-015: ImpuestoDR debe existir en catálogo c_Impuesto.
/// Las claves de traslado/retención en DR usan las del catálogo CFDI 4.0.
/// </summary>
public sealed class ReglaImpuestoDrCatalogo : IReglaSat
{
    private readonly ICatalogoImpuesto _catalogo;

    public ReglaImpuestoDrCatalogo(ICatalogoImpuesto catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-DR-015";
    public string Descripcion => "ImpuestoDR (TrasladoDR/RetenciónDR): clave debe existir en c_Impuesto.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies only when at least one related document carries a transfer or a withholding line;
    /// otherwise Validar is never reached.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr =>
            dr.TrasladosDR.Count > 0 || dr.RetencionesDR.Count > 0));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;
        var fallas = new List<string>();

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (var j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];

                // Transfers are checked before withholdings for each document, which fixes the
                // order of the messages.
                for (var k = 0; k < dr.TrasladosDR.Count; k++)
                {
                    string clave = dr.TrasladosDR[k].Clave;
                    // The key is passed to the catalog as written, with no trimming or case change
                    // here.
                    if (!_catalogo.Existe(clave))
                    {
                        fallas.Add($"Pago #{i + 1}, DR #{j + 1}, TrasladoDR #{k + 1}: " +
                                   $"ImpuestoDR '{clave}' no existe en c_Impuesto.");
                    }
                }

                for (var k = 0; k < dr.RetencionesDR.Count; k++)
                {
                    string clave = dr.RetencionesDR[k].Clave;
                    if (!_catalogo.Existe(clave))
                    {
                        fallas.Add($"Pago #{i + 1}, DR #{j + 1}, RetenciónDR #{k + 1}: " +
                                   $"ImpuestoDR '{clave}' no existe en c_Impuesto.");
                    }
                }
            }
        }

        // With no failures, a single Ok result is returned.
        if (fallas.Count == 0) return ResultadoRegla.Ok(Codigo);
        // Indices are one-based, for example "Pago #1, DR #2, TrasladoDR #1: …", and datos holds
        // the same list used for the message.
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            string.Join(" | ", fallas),
            datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
