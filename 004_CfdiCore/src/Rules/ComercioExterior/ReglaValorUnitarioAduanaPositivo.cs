/*
 * Scans the Comercio Exterior goods in order and applies only when the invoice carries that
 * complement. It fails fatally on the first item whose customs unit is set and not '99' but whose
 * ValorUnitarioAduana is missing, zero or negative. Items with a blank unit or unit '99' are
 * skipped.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-168. Para mercancías que declaran <c>UnidadAduana</c> distinta de
/// servicio (<c>99</c>), <c>ValorUnitarioAduana</c> debe estar presente y ser mayor
/// que cero.
/// </summary>
public sealed class ReglaValorUnitarioAduanaPositivo : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CCE-168";

    /// <inheritdoc />
    public string Descripcion => "Si la mercancía declara UnidadAduana distinta de '99', su ValorUnitarioAduana debe ser mayor que cero.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        foreach (var m in ctx.Factura.ComercioExterior.Mercancias)
        {
            // The unit comparison is exact, so a value such as ' 99' with a space is not skipped
            // and must carry a positive value.
            if (string.IsNullOrWhiteSpace(m.UnidadAduana) || m.UnidadAduana == "99")
            {
                continue;
            }

            // For example, unit '06' with value 0 fails and with 0.01 passes. The failure data
            // records identification and unit but not the value.
            if (m.ValorUnitarioAduana is null || m.ValorUnitarioAduana.Value <= 0m)
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"La mercancía '{m.NoIdentificacion}' con UnidadAduana '{m.UnidadAduana}' debe declarar ValorUnitarioAduana mayor que cero.",
                    datos: new Dictionary<string, object?> { ["noIdentificacion"] = m.NoIdentificacion, ["unidadAduana"] = m.UnidadAduana });
            }
        }

        // Reached when every item passed or was skipped, including an empty goods list.
        return ResultadoRegla.Ok(Codigo);
    }
}
