/*
 * Fails a payment CFDI when a single payment lists the same IdDocumento on more than one related
 * document; the same id under different payments is allowed.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaIdDocumentoUuidsUnicos : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-003";
    public string Descripcion => "IdDocumento únicos dentro de cada Pago.";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// A payment needs at least two related documents to hold a duplicate, so otherwise the rule is
    /// skipped.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago
        && ctx.Pago is not null
        && ctx.Pago.Pagos.Any(p => p.DocumentosRelacionados.Count > 1);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var p = pago.Pagos[i];
            var duplicado = p.DocumentosRelacionados
                .GroupBy(dr => dr.IdDocumento ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);

            // Only the first duplicate group of the first affected payment is reported.
            if (duplicado is not null)
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    $"Pago #{i + 1}: IdDocumento '{duplicado.Key}' duplicado en {duplicado.Count()} DocumentosRelacionados.",
                    xpath: null,
                    datos: new Dictionary<string, object?>
                    {
                        ["indicePago"]          = i + 1,
                        ["idDocumentoDuplicado"] = duplicado.Key,
                        ["repeticiones"]        = duplicado.Count()
                    });
            }
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
