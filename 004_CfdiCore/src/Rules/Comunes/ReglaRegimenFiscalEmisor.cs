using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-REG-002 (esencial CASH-FIRO).
/// El <c>RegimenFiscal</c> del emisor debe existir en el catálogo c_RegimenFiscal del SAT
/// Y estar vigente para la fecha de emisión.
///
/// <para>
/// <b>Cobertura:</b> Factura, Documento y Traslado. Pago no se cubre.
/// </para>
/// </summary>
public sealed class ReglaRegimenFiscalEmisor : IReglaSat
{
    private readonly ICatalogoRegimenFiscal _catalogo;

    /// <summary>Constructor: inyecta el catálogo.</summary>
    public ReglaRegimenFiscalEmisor(ICatalogoRegimenFiscal catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-REG-002";

    /// <inheritdoc />
    public string Descripcion => "El RegimenFiscal del emisor debe existir en el catálogo c_RegimenFiscal del SAT.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;
    public bool AplicaA(ContextoCfdi ctx) => ExtraerInfo(ctx) is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // AplicaA lets through only the types ExtraerInfo reads, so Value holds here.
        var (regimen, fecha) = ExtraerInfo(ctx)!.Value;

        // Validity is judged at the document date, not the current date, so a regime retired later
        // still passes for older documents.
        if (_catalogo.EsVigente(regimen, fecha))
            return ResultadoRegla.Ok(Codigo);

        // Existe is called only on failure, to tell an unknown regime from one outside its
        // validity period.
        var motivo = _catalogo.Existe(regimen)
            ? $"El RegimenFiscal del emisor '{regimen}' existe pero no está vigente al {fecha:yyyy-MM-dd}."
            : $"El RegimenFiscal del emisor '{regimen}' no existe en el catálogo c_RegimenFiscal del SAT.";

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            motivo,
            null,
            new Dictionary<string, object>
            {
                ["regimenFiscalEmisor"] = regimen,
                ["fecha"] = fecha.ToString("yyyy-MM-dd")
            });
    }

    private static (string Regimen, DateTime Fecha)? ExtraerInfo(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura when ctx.Factura is not null =>
            (ctx.Factura.Emisor.RegimenFiscal, ctx.Factura.Fecha),
        TipoComprobante.Documento when ctx.Documento is not null =>
            (ctx.Documento.Emisor.RegimenFiscal, ctx.Documento.Fecha),
        TipoComprobante.Traslado when ctx.Traslado is not null =>
            (ctx.Traslado.Emisor.RegimenFiscal, ctx.Traslado.Fecha),
        _ => null
    };
}
