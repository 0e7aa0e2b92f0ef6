/*
 * Compares a factura's declared SubTotal with the unrounded sum of every concept's Importe using
 * the shared decimal tolerance. When they differ, it fails Fatal with both values and their
 * absolute difference.
 */
using System.Linq;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

public sealed class ReglaSubtotalCuadra : IReglaSat
{
    public string Codigo => "CFDI40-F-SUM-002";

    public string Descripcion => "SubTotal debe igualar la suma de Importe de todos los conceptos.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        if (ctx.Tipo != TipoComprobante.Factura)
        {
            return false;
        }

        // Facturas with no concepts are skipped, so SubTotal is never compared against an empty
        // sum of zero.
        return ctx.Factura is not null && ctx.Factura.Conceptos.Count > 0;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // Unlike the withholding checks, the sum is not rounded before comparing; any slack comes
        // from ToleranciaDecimal alone.
        var sumaConceptos = factura.Conceptos.Sum(c => c.Importe);
        var declarado = factura.SubTotal;

        if (ToleranciaDecimal.AproximadamenteIgual(declarado, sumaConceptos))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // This point is reached only when the tolerance check failed. For example, declared 100.00
        // against concepts 60.00 and 39.50 would report a difference of 0.50, printed with F2.
        var diferencia = Math.Abs(declarado - sumaConceptos);
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje: $"SubTotal declarado ({declarado:F2}) difiere de la suma de Importe " +
                     $"de conceptos ({sumaConceptos:F2}) en {diferencia:F2}.",
            datos: new Dictionary<string, object?>
            {
                ["subTotalDeclarado"] = declarado,
                ["sumaConceptos"] = sumaConceptos,
                ["diferencia"] = diferencia,
            });
    }
}
