/*
 * Walks each related document of each payment and fails on the first NumParcialidad below 1,
 * reporting one-based payment and document positions. AplicaA only admits Pago CFDIs in which at
 * least one payment has related documents. Payments without any related documents are passed over
 * by the inner loop.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// Regla CFDI40-P-DR-006: <c>DocumentoRelacionado.NumParcialidad</c> debe ser ≥ 1.
/// </summary>
public sealed class ReglaNumParcialidadPositiva : IReglaSat
{
    public string Codigo => "CFDI40-P-DR-006";
    public string Descripcion => "NumParcialidad debe ser ≥ 1.";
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
            // Indices are zero-based here but reported plus one, so the second document of the
            // first payment appears as "Pago #1, DR #2".
            for (var j = 0; j < individual.DocumentosRelacionados.Count; j++)
            {
                var dr = individual.DocumentosRelacionados[j];
                // Zero and negative values fail. Because the method returns at once, later invalid
                // documents go unreported until this one is corrected.
                if (dr.NumParcialidad < 1)
                {
                    return ResultadoRegla.Falla(
                        Codigo, SeveridadPorDefecto,
                        $"Pago #{i + 1}, DR #{j + 1}: NumParcialidad debe ser ≥ 1 (recibido {dr.NumParcialidad}).",
                        datos: new Dictionary<string, object?>
                        {
                            ["indicePago"] = i + 1,
                            ["indiceDR"] = j + 1,
                            ["numParcialidad"] = dr.NumParcialidad
                        });
                }
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
