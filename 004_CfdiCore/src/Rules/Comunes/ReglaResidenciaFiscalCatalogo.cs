using Cfdi.Core.Abstractions;
using Cfdi.Core.Catalogos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// <c>CFDI40-COM-RES-002</c>: cuando el CFDI declara una
/// <c>ResidenciaFiscal</c> en el Receptor, la clave debe existir en el catálogo
/// <c>c_Pais</c> del SAT.
/// </summary>
/// <remarks>
/// <para>
/// Se aplica sólo si el Receptor trae <c>ResidenciaFiscal</c> (códigos vacíos terminan
/// en <see cref="AplicaA(ContextoCfdi)"/> = <c>false</c>).
/// </para>
/// <para>
/// Correlato a las reglas <c>CFDI33108</c> a <c>CFDI33111</c> y <c>CFDI33159</c> de
/// CFDI33 (existencia y formato del país contra <c>c_Pais</c>).
/// </para>
/// </remarks>
public sealed class ReglaResidenciaFiscalCatalogo : IReglaSat
{
    /// <summary>
    /// Catalog lookup for c_Pais. The constructor rejects null, so Validar can call it without a
    /// check.
    /// </summary>
    private readonly ICatalogoPais _catalogo;

    /// <summary>Crea la regla con el catálogo <c>c_Pais</c> inyectado.</summary>
    public ReglaResidenciaFiscalCatalogo(ICatalogoPais catalogo)
    {
        ArgumentNullException.ThrowIfNull(catalogo);
        _catalogo = catalogo;
    }

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-RES-002";

    /// <inheritdoc />
    public string Descripcion =>
        "ResidenciaFiscal del receptor debe ser una clave válida del catálogo c_Pais del SAT.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
    {
        // A receptor with a null, empty or whitespace-only ResidenciaFiscal makes the rule not
        // apply, so Validar never sees an empty code.
        var info = ExtraerInfo(ctx);
        return info.HasValue && !string.IsNullOrWhiteSpace(info.Value.Residencia);
    }

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // The null-forgiving access depends on AplicaA having returned true for the same context.
        // Calling Validar on its own throws when the tipo has no receptor.
        var info = ExtraerInfo(ctx)!.Value;

        // The catalog decides whether the code exists. The rule does not trim or change case
        // first, so the comparison rules are the catalog's own.
        return _catalogo.Existe(info.Residencia)
            ? ResultadoRegla.Ok(Codigo)
            : ResultadoRegla.Falla(
                codigoRegla: Codigo,
                severidad: SeveridadPorDefecto,
                mensaje: $"La ResidenciaFiscal '{info.Residencia}' no existe en el catálogo c_Pais del SAT.",
                xpath: null,
                datos: new Dictionary<string, object>
                {
                    ["residenciaFiscal"] = info.Residencia,
                });
    }

    /// <summary>
    /// Returns null only when there is no receptor. A missing ResidenciaFiscal becomes an empty
    /// string, which AplicaA treats as "does not apply".
    /// </summary>
    private static (string Residencia, DateTime Fecha)? ExtraerInfo(ContextoCfdi ctx)
    {
        var receptor = ExtraerReceptor(ctx);
        if (receptor is null) return null;
        var fecha = ExtraerFecha(ctx);
        return (receptor.ResidenciaFiscal ?? string.Empty, fecha);
    }

    /// <summary>
    /// Unknown tipos, or a per-tipo model that is still null, give null and turn the rule off.
    /// </summary>
    private static ReceptorDto? ExtraerReceptor(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura   => ctx.Factura?.Receptor,
        TipoComprobante.Documento => ctx.Documento?.Receptor,
        TipoComprobante.Pago      => ctx.Pago?.Receptor,
        TipoComprobante.Traslado  => ctx.Traslado?.Receptor,
        _ => null,
    };

    /// <summary>
    /// When the date cannot be read, DateTime.MinValue stands in, so the tuple always has a value.
    /// </summary>
    private static DateTime ExtraerFecha(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura   => ctx.Factura?.Fecha ?? DateTime.MinValue,
        TipoComprobante.Documento => ctx.Documento?.Fecha ?? DateTime.MinValue,
        TipoComprobante.Pago      => ctx.Pago?.Fecha ?? DateTime.MinValue,
        TipoComprobante.Traslado  => ctx.Traslado?.Fecha ?? DateTime.MinValue,
        _ => DateTime.MinValue,
    };
}
