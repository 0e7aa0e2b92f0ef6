/*
 * Validates each payment's FormaDePagoP against the c_FormaPago catalog passed to the constructor,
 * and rejects code "99" outright even if the catalog contains it. The first offending payment ends
 * the check with a failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

public sealed class ReglaFormaDePagoPCatalogo : IReglaSat
{
    /// <summary>
    /// The catalog used for lookups; the constructor refuses null, so Validar calls it without a
    /// check.
    /// </summary>
    private readonly ICatalogoFormaPago _catalogo;

    public ReglaFormaDePagoPCatalogo(ICatalogoFormaPago catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-P-PG-005";
    public string Descripcion => "FormaDePagoP existe en c_FormaPago (todos los pagos).";
    public CategoriaRegla Categoria => CategoriaRegla.Pago;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Runs only for Pago receipts with at least one payment entry.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null && ctx.Pago.Pagos.Count > 0;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var pago = ctx.Pago!;
        for (int i = 0; i < pago.Pagos.Count; i++)
        {
            var p = pago.Pagos[i];
            // This runs before the catalog lookup, so "99" gets its own message even when the
            // catalog lists it.
            if (string.Equals(p.FormaDePagoP, "99", StringComparison.Ordinal))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    mensaje: $"Pago #{i + 1}: FormaDePagoP '99' (Por definir) no está permitido en CFDI tipo Pago.",
                    xpath: null,
                    datos: new Dictionary<string, object?>
                    {
                        ["indicePago"]      = i + 1,
                        ["formaDePagoP"]    = "99"
                    });
            }

            // Blank or whitespace codes fail without a catalog lookup; a null code appears as
            // "(null)" in datos.
            if (string.IsNullOrWhiteSpace(p.FormaDePagoP) || !_catalogo.Existe(p.FormaDePagoP))
            {
                return ResultadoRegla.Falla(
                    Codigo, SeveridadPorDefecto,
                    mensaje: $"Pago #{i + 1}: FormaDePagoP '{p.FormaDePagoP}' no existe en catálogo c_FormaPago.",
                    xpath: null,
                    datos: new Dictionary<string, object?>
                    {
                        ["indicePago"]      = i + 1,
                        ["formaDePagoP"]    = p.FormaDePagoP ?? "(null)"
                    });
            }
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
