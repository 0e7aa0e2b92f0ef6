/*
 * Checks that a CFDI's payment-method key is in the c_FormaPago catalog and in force on the
 * document date, and fails fatally otherwise. AplicaA and Validar both call ExtraerInfo, which
 * picks the key and the date according to the document type. Validar unwraps that result without
 * checking it, so it must only be called after AplicaA has returned true. On failure, a second
 * catalog lookup decides whether the message says the key is out of force or unknown.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// CFDI40-COM-CAT-001: La forma de pago (FormaPago) debe existir en el catálogo c_FormaPago
/// y estar vigente a la fecha del CFDI.
/// </summary>
public sealed class ReglaCatalogoFormaPago : IReglaSat
{
    private readonly ICatalogoFormaPago _catalogo;

    public ReglaCatalogoFormaPago(ICatalogoFormaPago catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    public string Codigo => "CFDI40-COM-CAT-001";
    public string Descripcion => "La clave FormaPago debe existir en el catálogo c_FormaPago vigente.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;
    public bool AplicaA(ContextoCfdi ctx) => ExtraerInfo(ctx) is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Value throws if ExtraerInfo returns null, for example on a Traslado, so this relies on
        // AplicaA having accepted the same context.
        var info = ExtraerInfo(ctx)!.Value;
        if (_catalogo.EsVigente(info.clave, info.fecha))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Existe is consulted only after EsVigente fails, and its answer only selects the wording
        // of the message.
        var mensaje = _catalogo.Existe(info.clave) switch
        {
            true => $"La forma de pago '{info.clave}' existe pero no está vigente al {info.fecha:yyyy-MM-dd}.",
            false => $"La forma de pago '{info.clave}' no existe en el catálogo c_FormaPago del SAT.",
        };

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto, mensaje, null, new Dictionary<string, object>
        {
            ["clave"] = info.clave!,
            ["fecha"] = info.fecha.ToString("yyyy-MM-dd"),
        });
    }

    private static (string? clave, DateTime fecha)? ExtraerInfo(ContextoCfdi ctx)
    {
        // A Factura applies only with a non-null FormaPago, while a Documento applies whatever its
        // FormaPago. For a Pago only the first entry of Pagos is read, with the Pago's own date,
        // so an empty Pagos list makes the rule not apply.
        return ctx.Tipo switch
        {
            TipoComprobante.Factura when ctx.Factura is { FormaPago: { } fp } f => (fp, f.Fecha),
            TipoComprobante.Documento when ctx.Documento is { } d => (d.FormaPago, d.Fecha),
            TipoComprobante.Pago when ctx.Pago is { Pagos.Count: > 0 } p => (p.Pagos[0].FormaDePagoP, ctx.Pago!.Fecha),
            _ => null,
        };
    }
}
