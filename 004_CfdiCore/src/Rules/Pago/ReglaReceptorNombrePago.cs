/*
 * Requires the receiver name on payment-type CFDIs. AplicaA needs only a Pago document with a
 * payment model, so the check runs even when the payment list is empty. Validar treats a null,
 * empty or whitespace-only name as missing and returns a single Fatal failure.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Pago;

/// <summary>
/// CFDI40-P-PG-008: Receptor.Nombre obligatorio en CFDI de Pago.
/// </summary>
public sealed class ReglaReceptorNombrePago : IReglaSat
{
    public string Codigo => "CFDI40-P-PG-008";

    public string Descripcion => "Receptor.Nombre es obligatorio en CFDI tipo Pago.";

    public CategoriaRegla Categoria => CategoriaRegla.Pago;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx)
    {
        return ctx.Tipo == TipoComprobante.Pago && ctx.Pago is not null;
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        PagoDto pago = ctx.Pago!;

        if (string.IsNullOrWhiteSpace(pago.Receptor.Nombre))
        {
            // The datos entry records "(null)" for a null name, so the report can tell it apart
            // from an empty or blank one.
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                mensaje: "Receptor.Nombre es obligatorio en CFDI tipo Pago.",
                datos: new Dictionary<string, object?>
                {
                    ["nombre"] = pago.Receptor.Nombre ?? "(null)"
                });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
