/*
 * Checks the factor type of every transfer and withholding under each related document of each
 * payment against the factor-type catalogue. Every entry is checked, including exempt ones and
 * those with a null factor. Each unknown value adds one message, and all messages are returned
 * together as a single fatal result.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaTipoFactorDrCatalogo : IReglaSat
{
    private readonly ICatalogoTipoFactor _catalogo;

    public ReglaTipoFactorDrCatalogo(ICatalogoTipoFactor catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-DR-016";
    public string Descripcion => "TipoFactorDR (TrasladoDR/RetenciónDR): valor debe existir en c_TipoFactor.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies when any related document has at least one transfer or one withholding.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Pago
           && ctx.Pago is not null
           && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Any(dr => dr.TrasladosDR.Count > 0 || dr.RetencionesDR.Count > 0));

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago  = ctx.Pago!;
        List<string> fallas = new();

        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (int j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];

                // Transfers and withholdings run in separate loops so each message can name its
                // node; k restarts at zero for each list.
                for (int k = 0; k < dr.TrasladosDR.Count; k++)
                {
                    string? tf = dr.TrasladosDR[k].TipoFactor;
                    // The raw value, which may be null, goes straight to the catalogue, so case
                    // and whitespace handling are left to Existe.
                    if (!_catalogo.Existe(tf))
                        fallas.Add($"Pago #{i + 1}, DR #{j + 1}, TrasladoDR #{k + 1}: " +
                                   $"TipoFactorDR '{tf}' no existe en c_TipoFactor.");
                }

                for (int k = 0; k < dr.RetencionesDR.Count; k++)
                {
                    string? tf = dr.RetencionesDR[k].TipoFactor;
                    if (!_catalogo.Existe(tf))
                        fallas.Add($"Pago #{i + 1}, DR #{j + 1}, RetenciónDR #{k + 1}: " +
                                   $"TipoFactorDR '{tf}' no existe en c_TipoFactor.");
                }
            }
        }

        // Messages are joined with " | " for the text and also exposed as a list under "fallas".
        return fallas.Count == 0
            ? ResultadoRegla.Ok(Codigo)
            : ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                string.Join(" | ", fallas),
                datos: new Dictionary<string, object?> { ["fallas"] = fallas });
    }
}
