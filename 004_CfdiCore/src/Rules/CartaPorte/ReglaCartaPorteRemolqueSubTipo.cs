using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-REM-002 · SAT Carta Porte 3.1 §2.x.5.2 (Anexo 20).
/// <para>
/// Cada elemento <c>Remolque</c> requiere <c>SubTipoRem</c>. El catálogo <c>c_SubTipoRem</c>
/// abarca los tipos comunes de plataforma (S02, S04, …). Aquí verificamos únicamente que no
/// esté vacío.
/// </para>
/// </summary>
public sealed class ReglaCartaPorteRemolqueSubTipo : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-REM-002";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: cada Remolque requiere SubTipoRem.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // This relies on AplicaA having confirmed a Traslado with a CartaPorte. Calling it
        // otherwise throws.
        CartaPorteDto cp = ctx.Traslado!.CartaPorte!;
        IReadOnlyList<RemolqueDto> remolques = cp.Mercancias.Autotransporte.Remolques;
        // An absent Remolques node gives nothing to check and passes. This rule leaves an empty or
        // oversized list to CFDI40-CP-REM-002's sibling count rule.
        if (remolques is null)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The check stops at the first trailer without a subtype, so at most one failure is
        // reported per invoice.
        for (int i = 0; i < remolques.Count; i++)
        {
            // Null, empty and whitespace-only values all fail. Any other text passes, because the
            // c_SubTipoRem catalogue is not consulted here.
            if (string.IsNullOrWhiteSpace(remolques[i].SubTipoRem))
            {
                // The message numbers trailers from 1, but the context index "indiceRemolque" is
                // zero-based. The second trailer shows as "#2" with index 1.
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Remolque #{i + 1}: SubTipoRem no se registró.",
                    xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/cartaporte31:Remolques/cartaporte31:Remolque/@SubTipoRem",
                    datos: new Dictionary<string, object?> { ["indiceRemolque"] = i });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
