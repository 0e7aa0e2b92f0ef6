/*
 * Ties NumRegIdTrib on the CCE receptor to the invoice receptor's RFC: the generic foreign RFC
 * XEXX010101000 must carry it, and any other RFC must not. The RFC is read from Factura.Receptor
 * while the identifier comes from ComercioExterior.Receptor, so the two nodes are checked against
 * each other.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE133: si el receptor del CCE es el RFC genérico extranjero (XEXX010101000), debe
/// declarar NumRegIdTrib; si no es genérico, NO debe. Cross-attr con Factura.Receptor.Rfc.
/// Codigo: CFDI40-CCE-133.
/// </summary>
public sealed class ReglaReceptorNumRegIdTribXexx : IReglaSat
{
    public string Codigo => "CFDI40-CCE-133";

    public string Descripcion => "Receptor XEXX010101000 exige NumRegIdTrib; otro RFC no lo lleva.";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var f = ctx.Factura;
        var cce = f.ComercioExterior;
        var rfcReceptor = f.Receptor.Rfc;
        var numReg = cce.Receptor.NumRegIdTrib;

        // Exact ordinal match; the RFC is not trimmed or uppercased first.
        if (rfcReceptor == "XEXX010101000")
        {
            if (string.IsNullOrWhiteSpace(numReg))
                return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                    "El receptor genérico extranjero XEXX010101000 debe declarar NumRegIdTrib.",
                    datos: new Dictionary<string, object?> { ["rfc"] = rfcReceptor });
            return ResultadoRegla.Ok(Codigo);
        }

        // For a non-generic RFC, only a non-blank NumRegIdTrib fails. Whitespace-only is treated
        // as absent, as in the generic branch.
        if (!string.IsNullOrWhiteSpace(numReg))
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"El receptor con RFC '{rfcReceptor}' (no genérico) no debe declarar NumRegIdTrib.",
                datos: new Dictionary<string, object?> { ["rfc"] = rfcReceptor, ["numRegIdTrib"] = numReg });
        return ResultadoRegla.Ok(Codigo);
    }
}
