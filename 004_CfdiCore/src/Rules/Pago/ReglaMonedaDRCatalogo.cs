/*
 * Checks that every related document in a payment CFDI carries a MonedaDR code accepted by the
 * injected currency catalog. AplicaA limits the rule to payment contexts where at least one
 * payment has related documents. Validar walks payments and their documents in order, stops at the
 * first bad entry with a Fatal failure, and otherwise returns Ok.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaMonedaDRCatalogo : IReglaSat
{
    private readonly ICatalogoMoneda _catalogo;
    public ReglaMonedaDRCatalogo(ICatalogoMoneda catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }
    public string Codigo => "CFDI40-P-DR-004";
    public string Descripcion => "MonedaDR debe existir en c_Moneda.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago &&
        ctx.Pago is not null &&
        ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 0);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving operator relies on AplicaA having returned true first, which
        // guarantees Pago is not null.
        PagoDto pago = ctx.Pago!;

        for (var i = 0; i < pago.Pagos.Count; i++)
        {
            PagoIndividualDto p = pago.Pagos[i];
            for (var j = 0; j < p.DocumentosRelacionados.Count; j++)
            {
                DocumentoRelacionadoDto dr = p.DocumentosRelacionados[j];
                // Ordinal comparison is case-sensitive, so "xxx" skips this message and goes to
                // the catalog check instead.
                if (string.Equals(dr.MonedaDR, "XXX", StringComparison.Ordinal))
                {
                    // Reported indices are 1-based: i=0, j=2 gives "Pago #1, DR #3".
                    return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{j + 1}: MonedaDR 'XXX' (sin moneda definida) no está permitida.",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"] = j + 1,
                            ["monedaDR"] = "XXX"
                        });
                }
                // Blank or null codes fail here without calling the catalog.
                if (string.IsNullOrWhiteSpace(dr.MonedaDR) || !_catalogo.Existe(dr.MonedaDR))
                {
                    // A null code appears as empty quotes in the message but as "(null)" in the
                    // data.
                    return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{j + 1}: MonedaDR '{dr.MonedaDR}' no existe en catálogo c_Moneda.",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"] = j + 1,
                            ["monedaDR"] = dr.MonedaDR ?? "(null)"
                        });
                }
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
