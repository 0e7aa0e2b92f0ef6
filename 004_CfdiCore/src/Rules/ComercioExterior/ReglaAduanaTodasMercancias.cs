using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-166 — Si alguna mercancía declara los tres datos de aduana
/// (CantidadAduana, UnidadAduana, ValorUnitarioAduana), todas deben declararlos.
/// Ganancia de negocio sobre 165, que solo compara entre campos de la misma mercancía.
/// </summary>
public sealed class ReglaAduanaTodasMercancias : IReglaSat
{
    public string Codigo => "CFDI40-CCE-166";
    public string Descripcion => "Si alguna mercancía declara los tres datos de aduana, todas deben declararlos.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura!.ComercioExterior!;
        // A mercancía counts only when all three fields are present. A whitespace-only
        // UnidadAduana counts as absent.
        bool Has(MercanciaCceDto m) =>
            m.CantidadAduana is not null
            && !string.IsNullOrWhiteSpace(m.UnidadAduana)
            && m.ValorUnitarioAduana is not null;

        // With no mercancías, any is false and the rule passes. Partially filled mercancías count
        // as not declaring.
        var any = cce.Mercancias.Any(Has);
        var all = cce.Mercancias.All(Has);
        if (any && !all)
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                "Alguna mercancía declara los tres datos de aduana; todas las mercancías deben declararlos.");
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
