using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// La Periodicidad y los Meses dentro del nodo InformacionGlobal deben ser
/// coherentes:
///   - Periodicidad bimestral ("05") --> Meses debe estar en {13..18}
///   - Periodicidad diaria/semanal/quincenal/mensual (01-04) --> Meses
///     debe estar en {01..12}
///
/// Un desfase entre ambos atributos hace que el SAT rechace el CFDI. Sin esta
/// regla, el error aflora recién en el timbrado; la regla lo detecta pre-firma.
///
/// Código registrado: CFDI40-F-IG-004.
/// </summary>
public sealed class ReglaInformacionGlobalCoherenciaPeriodicidadMeses : IReglaSat
{
    /// <summary>Periodicidades que usan meses de calendario (01..12).</summary>
    private static readonly HashSet<string> PeriodicidadesNoBimestral =
        new(StringComparer.Ordinal) { "01", "02", "03", "04" };

    /// <summary>Conjunto válido de meses para periodicidades de calendario.</summary>
    private static readonly HashSet<string> MesesCalendario =
        new(StringComparer.Ordinal)
        {
            "01", "02", "03", "04", "05", "06",
            "07", "08", "09", "10", "11", "12"
        };

    /// <summary>Conjunto válido de meses para periodicidad bimestral ("05").</summary>
    private static readonly HashSet<string> MesesBimestre =
        new(StringComparer.Ordinal)
        {
            "13", "14", "15", "16", "17", "18"
        };

    public string Codigo => "CFDI40-F-IG-004";
    public string Descripcion =>
        "InformacionGlobal.Periodicidad y Meses deben ser coherentes (bimestral usa 13..18; resto 01..12).";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura
        && ctx.Factura is not null
        && ctx.Factura.InformacionGlobal is not null;

    /// <summary>
    /// Only the pairing is judged here; membership of each attribute in its catalog is reported by
    /// IG-001 and IG-002. Null attributes become empty strings, which are in no set, so they fail
    /// whenever the periodicity is known.
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var igDto = ctx.Factura!.InformacionGlobal!;
        var periodicidad = igDto.Periodicidad ?? string.Empty;
        var meses = igDto.Meses ?? string.Empty;

        // Periodicidad bimestral exige meses de bimestre.
        if (periodicidad == "05")
        {
            // Example: Periodicidad "05" with Meses "13" passes, while "05" with "01" fails and
            // lists 13..18 as expected.
            return MesesBimestre.Contains(meses)
                ? ResultadoRegla.Ok(Codigo)
                : Falla(periodicidad, meses, MesesBimestre);
        }

        // Resto de periodicidades exigen meses de calendario.
        if (PeriodicidadesNoBimestral.Contains(periodicidad))
        {
            // Example: "04" with "12" passes, while "01" with "14" fails and lists 01..12 as
            // expected.
            return MesesCalendario.Contains(meses)
                ? ResultadoRegla.Ok(Codigo)
                : Falla(periodicidad, meses, MesesCalendario);
        }

        // Periodicidad fuera del catálogo: ReglaInformacionGlobalPeriodicidadCatalogo
        // ya emite su propio Fatal; aquí devolvemos Ok para no duplicar el reporte.
        return ResultadoRegla.Ok(Codigo);
    }

    /// <summary>
    /// The XPath always points at Meses, even when Periodicidad is the attribute to change. The
    /// valid set is materialized with ToList so the data holds a plain list.
    /// </summary>
    private ResultadoRegla Falla(string periodicidad, string meses, IEnumerable<string> mesesValidos) =>
        ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Periodicidad='{periodicidad}' no es coherente con Meses='{meses}'. " +
            $"Esperado uno de: {string.Join(",", mesesValidos)}.",
            "/cfdi:Comprobante/cfdi:InformacionGlobal/@Meses",
            new Dictionary<string, object?>
            {
                ["periodicidad"] = periodicidad,
                ["meses"] = meses,
                ["mesesValidosParaPeriodicidad"] = mesesValidos.ToList(),
            });
}
