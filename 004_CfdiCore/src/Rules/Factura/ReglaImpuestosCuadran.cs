/*
 * Compares the sum of every concept's traslado amounts with the invoice's
 * TotalImpuestosTrasladados. The pair passes when ToleranciaDecimal.AproximadamenteIgual says they
 * match; otherwise the result fails with both figures and their absolute difference.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-IMP-001: suma del Importe de traslados por concepto debe coincidir con
/// Impuestos.TotalImpuestosTrasladados del Comprobante, con tolerancia ±0.01.
/// </summary>
public sealed class ReglaImpuestosCuadran : IReglaSat
{
    public string Codigo => "CFDI40-F-IMP-001";
    public string Descripcion => "La suma de impuestos trasladados por concepto debe coincidir con TotalImpuestosTrasladados.";
    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Runs only when the declared total is positive, so a declared total of zero or less skips the
    /// comparison entirely.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.Impuestos.TotalImpuestosTrasladados > 0m;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura!;
        // Flattens all traslados of all concepts, exempt or not, and adds up their Importe; with
        // no traslados the sum is 0. For example, 16.00 + 8.00 = 24.00 against a declared 25.00
        // reports a difference of 1.00.
        var sumaConceptos = f.Conceptos
            .SelectMany(c => c.ImpuestosTrasladados)
            .Sum(i => i.Importe);

        var totalDeclarado = f.Impuestos.TotalImpuestosTrasladados;

        if (ToleranciaDecimal.AproximadamenteIgual(sumaConceptos, totalDeclarado))
            return ResultadoRegla.Ok(Codigo);

        var diff = Math.Abs(sumaConceptos - totalDeclarado);
        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"Suma de impuestos trasladados por concepto ({sumaConceptos:F2}) " +
            $"difiere del TotalImpuestosTrasladados declarado ({totalDeclarado:F2}) " +
            $"en {diff:F2} (tolerancia ±0.01).",
            datos: new Dictionary<string, object?>
            {
                ["sumaConceptos"] = sumaConceptos,
                ["declarado"] = totalDeclarado,
                ["diferencia"] = diff,
            });
    }
}
