using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-REM-001 · SAT Carta Porte 3.1 §2.x.5.2 (Anexo 20).
/// <para>
/// El nodo <c>&lt;cartaporte31:Remolques&gt;</c> cuando aparece trae de 1 a 2 elementos
/// <c>&lt;cartaporte31:Remolque&gt;</c>. Cardinalidad fuera de ese rango es Fatal.
/// </para>
/// </summary>
public sealed class ReglaCartaPorteRemolquesCantidad : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-REM-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Carta Porte: el nodo Remolques, cuando existe, lleva 1 o 2 Remolque.";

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
        // AplicaA has already required a Traslado with a CartaPorte, so these null-forgiving
        // operators hold only when Validar is called after AplicaA returns true.
        CartaPorteDto cp = ctx.Traslado!.CartaPorte!;
        IReadOnlyList<RemolqueDto> remolques = cp.Mercancias.Autotransporte.Remolques;

        // Sin nodo Remolques no hay nada que validar; una lista vacía sí es una falla.
        if (remolques is null)
        {
            // A null list means the Remolques node is absent, which passes. An empty list still
            // reaches the count check and fails with n = 0.
            return ResultadoRegla.Ok(Codigo);
        }

        // The count goes into the message and into the context under "cantidadRemolques", so
        // callers see the actual number found, such as 3.
        int n = remolques.Count;
        // Only 1 or 2 pass. For example, 0 fails and 3 fails.
        if (n < 1 || n > 2)
        {
            return ResultadoRegla.Falla(
                Codigo,
                SeveridadPorDefecto,
                $"Remolques registra {n} elementos; deben ser 1 o 2.",
                xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/cartaporte31:Remolques/cartaporte31:Remolque",
                datos: new Dictionary<string, object?> { ["cantidadRemolques"] = n });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
