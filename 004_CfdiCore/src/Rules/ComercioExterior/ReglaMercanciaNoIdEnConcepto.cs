/*
 * Requires every CCE mercancía to point at an invoice concept, by matching its NoIdentificacion
 * against the set of concept NumeroIdentificacion values. Only the first mercancía with no match
 * is reported.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-152: <c>NoIdentificacion</c> de la mercancía CCE debe corresponder al
/// <c>NumeroIdentificacion</c> de algún concepto del CFDI.
/// </summary>
[ReglaSat("CFDI40-CCE-152")]
public sealed class ReglaMercanciaNoIdEnConcepto : IReglaSat
{
    public string Codigo => "CFDI40-CCE-152";
    public string Descripcion => "Cada Mercancia.NoIdentificacion debe coincidir con algún Concepto.NumeroIdentificacion.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura;
        var cce = f.ComercioExterior;
        // Blank concept IDs are left out of the set, so a mercancía whose NoIdentificacion is
        // empty or whitespace can never match and fails.
        var ids = f.Conceptos
            .Select(c => c.NumeroIdentificacion)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToHashSet(StringComparer.Ordinal);

        // The ordinal comparer makes matching case-sensitive: with concepts "A1" and "B2", a
        // mercancía "b2" is orphaned. An empty Mercancias list yields null here and passes.
        var huerfana = cce.Mercancias.FirstOrDefault(m => !ids.Contains(m.NoIdentificacion));
        if (huerfana is null)
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"La mercancía NoIdentificacion '{huerfana.NoIdentificacion}' no corresponde a ningún concepto de la factura.",
            datos: new Dictionary<string, object?> { ["noIdentificacion"] = huerfana.NoIdentificacion });
    }
}
