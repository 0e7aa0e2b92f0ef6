using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-FIG-003 · SAT Carta Porte 3.1 §2.x.9.1 (Anexo 20).
/// <para>
/// El atributo <c>TipoFigura</c> de cada <c>Figura</c> debe ser un valor del catálogo
/// <c>c_TipoFigura</c>. Se aceptan: <c>01</c> (Operador), <c>02</c>
/// (Propietario), <c>03</c> (Arrendador), <c>04</c> (Notificado).
/// </para>
/// </summary>
public sealed class ReglaCartaPorteTipoFiguraValido : IReglaSat
{
    /// <summary>Catálogo SAT relevante de c_TipoFigura.</summary>
    private static readonly HashSet<string> TiposValidos = new(StringComparer.Ordinal)
    {
        "01", "02", "03", "04",
    };

    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-FIG-003";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: TipoFigura debe ser '01', '02', '03' o '04'.";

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
        // This assumes AplicaA ran first. FiguraTransporte is read without a null check.
        CartaPorteDto cp = ctx.Traslado!.CartaPorte!;
        IReadOnlyList<TipoFiguraDto> figuras = cp.FiguraTransporte.TiposFigura;

        // An empty TiposFigura list passes. The loop stops at the first invalid figure.
        for (int i = 0; i < figuras.Count; i++)
        {
            string? tipo = figuras[i].TipoFigura;
            // The comparison is ordinal and exact, so "1", " 01" or "01 " fail. A null TipoFigura
            // is not in the set and also fails.
            if (!TiposValidos.Contains(tipo!))
            {
                // The message numbers figures from 1, while the context index "indiceFigura" is
                // zero-based. A null type is recorded as "(null)".
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Figura #{i + 1}: TipoFigura='{tipo}' debe ser '01', '02', '03' o '04'.",
                    xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:FiguraTransporte/cartaporte31:TiposFigura/@TipoFigura",
                    datos: new Dictionary<string, object?>
                    {
                        ["indiceFigura"] = i,
                        ["tipoFigura"] = tipo ?? "(null)",
                    });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
