using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-EXP-001 (esencial CASH-FIRO).
/// El atributo <c>Exportacion</c> debe estar en el catálogo c_Exportacion del SAT:
/// <c>01</c>, <c>02</c>, <c>03</c>, <c>04</c>.
///
/// <para>
/// <b>Cobertura de tipos comprobante:</b> Factura, Documento, Traslado.
/// Para los demás tipos se evalúa <c>null</c> y la regla no aplica.
/// </para>
/// </summary>
public sealed class ReglaExportacionCatalogo : IReglaSat
{
    /// <summary>
    /// Ordinal comparison: " 01" or "1" are rejected; only the exact two-digit keys pass.
    /// </summary>
    private static readonly HashSet<string> ClavesValidas = new(StringComparer.Ordinal)
    {
        "01", "02", "03", "04"
    };

    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-EXP-001";

    /// <inheritdoc />
    public string Descripcion => "Exportacion debe estar en el catálogo c_Exportacion: 01, 02, 03, 04.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx) => ExtraerExportacion(ctx) is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Pago is not covered, so for payment documents the rule never applies.
        var exp = ExtraerExportacion(ctx);

        // The null-forgiving operator relies on AplicaA having returned true; an empty string
        // simply fails the lookup.
        if (ClavesValidas.Contains(exp!))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Exportacion '{exp}' no está en el catálogo c_Exportacion del SAT " +
            $"(claves válidas: 01, 02, 03, 04).",
            null,
            new Dictionary<string, object>
            {
                ["clave"] = exp!,
                ["clavesValidas"] = string.Join(",", ClavesValidas)
            });
    }

    private static string? ExtraerExportacion(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura => ctx.Factura?.Exportacion,
        TipoComprobante.Documento => ctx.Documento?.Exportacion,
        TipoComprobante.Traslado => ctx.Traslado?.Exportacion,
        _ => null
    };
}
