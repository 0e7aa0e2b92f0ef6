using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-165 — Por mercancía: o bien declaran los tres
/// (<c>CantidadAduana</c> + <c>UnidadAduana</c> + <c>ValorUnitarioAduana</c>) o ninguno.
///
/// El binding deja los tres como nullable independientes (en lugar de envolverlos en un
/// objeto opcional), lo que es más simple de consumir desde la UI pero permite exactamente
/// los estados inválidos parciales que la regla queria excluir. Aquí los clasificamos.
/// </summary>
public sealed class ReglaAduanaTodoONada : IReglaSat
{
    /// <summary>
    /// Per-mercancía counterpart of CFDI40-CCE-166. It only shares the applicability check with the
    /// other CCE rules.
    /// </summary>
    public string Codigo => "CFDI40-CCE-165";
    public string Descripcion => "Si una mercancía declara alguno de {CantidadAduana, UnidadAduana, ValorUnitarioAduana}, debe declarar los tres.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var mercancias = ctx.Factura!.ComercioExterior!.Mercancias;
        var fallas = new List<string>();
        for (var i = 0; i < mercancias.Count; i++)
        {
            var m = mercancias[i];
            // A whitespace-only UnidadAduana counts as absent, as in CFDI40-CCE-166.
            var declarados = (m.CantidadAduana is not null ? 1 : 0)
                + (!string.IsNullOrWhiteSpace(m.UnidadAduana) ? 1 : 0)
                + (m.ValorUnitarioAduana is not null ? 1 : 0);
            if (declarados is 1 or 2)
            {
                fallas.Add($"Mercancia[{i}] NoIdentificacion={m.NoIdentificacion} declara {declarados} de 3 datos de aduana.");
            }
        }

        return fallas.Count == 0
            ? ResultadoRegla.Ok(Codigo)
            : ResultadoRegla.Falla(Codigo, SeveridadPorDefecto, string.Join("; ", fallas));
    }
}
