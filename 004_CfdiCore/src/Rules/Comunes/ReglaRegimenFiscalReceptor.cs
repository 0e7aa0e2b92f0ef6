using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-REG-001 (esencial CASH-FIRO).
/// El <c>RegimenFiscalReceptor</c> debe existir en el catálogo c_RegimenFiscal del SAT
/// Y estar vigente para la fecha de emisión.
///
/// <para>
/// <b>Origen:</b> existía como M_003 en NominaReglaMapper (para Nomina) — se reclasifica
/// como regla COM.
/// </para>
///
/// <para>
/// <b>Cobertura:</b> Factura, Documento y Traslado.
/// </para>
/// </summary>
public sealed class ReglaRegimenFiscalReceptor : IReglaSat
{
    private readonly ICatalogoRegimenFiscal _catalogo;

    /// <summary>Constructor: inyecta el catálogo.</summary>
    public ReglaRegimenFiscalReceptor(ICatalogoRegimenFiscal catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-REG-001";

    /// <inheritdoc />
    public string Descripcion => "El RegimenFiscalReceptor debe existir en el catálogo c_RegimenFiscal del SAT.";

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

        // Validity is checked on the document date, so the result does not depend on when
        // validation runs.
        if (_catalogo.EsVigente(regimen, fecha))
            return ResultadoRegla.Ok(Codigo);

        // Existe is called only on failure, to tell an unknown regime from one outside its
        // validity period.
        var motivo = _catalogo.Existe(regimen)
            ? $"El RegimenFiscalReceptor '{regimen}' existe pero no está vigente al {fecha:yyyy-MM-dd}."
            : $"El RegimenFiscalReceptor '{regimen}' no existe en el catálogo c_RegimenFiscal del SAT.";

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            motivo,
            null,
            new Dictionary<string, object>
            {
                ["regimenFiscalReceptor"] = regimen,
                ["fecha"] = fecha.ToString("yyyy-MM-dd")
            });
    }

    /// <summary>
    /// Only Factura, Documento and Traslado are mapped; any other type yields null here.
    /// </summary>
    private static (string Regimen, DateTime Fecha)? ExtraerInfo(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura when ctx.Factura is not null =>
            (ctx.Factura.Receptor.RegimenFiscalReceptor, ctx.Factura.Fecha),
        TipoComprobante.Documento when ctx.Documento is not null =>
            (ctx.Documento.Receptor.RegimenFiscalReceptor, ctx.Documento.Fecha),
        TipoComprobante.Traslado when ctx.Traslado is not null =>
            (ctx.Traslado.Receptor.RegimenFiscalReceptor, ctx.Traslado.Fecha),
        _ => null
    };
}
