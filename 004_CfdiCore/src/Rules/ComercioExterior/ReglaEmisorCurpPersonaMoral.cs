using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-123: Si el RFC del emisor del CFDI es de longitud 12 (persona moral),
/// el nodo ComercioExterior/Emisor no debe tener atributo CURP.
///
/// Referencia: regla 123 del dump SAT — ir_CFDI40_definiciongenerica.txt, línea 270.
/// </summary>
[ReglaSat("CFDI40-CCE-123")]
public sealed class ReglaEmisorCurpPersonaMoral : IReglaSat
{
    public string Codigo => "CFDI40-CCE-123";
    public string Descripcion => "Emisor persona moral (RFC de 12 caracteres) no debe declarar CURP.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura;
        var cce = f.ComercioExterior;

        var rfcEmisor = f.Emisor.Rfc;
        // Length alone decides persona moral: any RFC whose length is not exactly 12, including
        // 13-character ones, passes without looking at the CURP. Validar assumes AplicaCce.Tiene
        // already guaranteed a non-null complement.
        if (rfcEmisor.Length != 12) return ResultadoRegla.Ok(Codigo);

        // A CURP that is empty or only whitespace counts as absent, so only a value with real
        // characters produces the failure.
        if (string.IsNullOrWhiteSpace(cce.Emisor.Curp))
            return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"El emisor '{rfcEmisor}' es persona moral (RFC de 12 caracteres) y no debe declarar CURP.",
            datos: new Dictionary<string, object?> { ["rfc"] = rfcEmisor, ["curp"] = cce.Emisor.Curp });
    }
}
