/*
 * Accepts the ComercioExterior complement only on invoices whose Moneda is USD. This is a coverage
 * limit rather than a check on a field's format.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-901: gating de cobertura. El complemento Comercio Exterior solo está soportado
/// cuando la factura está en moneda USD.
/// </summary>
[ReglaSat("CFDI40-CCE-901")]
public sealed class ReglaMonedaExportacionSoportada : IReglaSat
{
    public string Codigo => "CFDI40-CCE-901";
    public string Descripcion => "El complemento de Comercio Exterior solo está soportado cuando la factura está en moneda USD.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura;
        // Trimming plus the case-insensitive comparison accept " usd " or "Usd". A null Moneda
        // skips Trim, stays null and fails.
        var moneda = f.Moneda?.Trim();
        if (string.Equals(moneda, "USD", StringComparison.OrdinalIgnoreCase))
            return ResultadoRegla.Ok(Codigo);

        // In datos, a null currency is stored as an empty string so the key always holds a string.
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"La exportación con complemento de Comercio Exterior solo está soportada en moneda USD; la factura declara Moneda='{moneda}'.",
            datos: new Dictionary<string, object?> { ["moneda"] = moneda ?? string.Empty });
    }
}
