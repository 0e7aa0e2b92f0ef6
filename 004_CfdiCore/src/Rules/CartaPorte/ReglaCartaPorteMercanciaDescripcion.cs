/*
 * Requires every Carta Porte goods item to have a Descripcion that is not blank and is no longer
 * than MaxLen. Only the first offending item is reported.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

public sealed class ReglaCartaPorteMercanciaDescripcion : IReglaSat
{
    /// <summary>
    /// The bound is inclusive: 1000 characters pass and 1001 fail. Length counts UTF-16 code units,
    /// so characters outside the Basic Multilingual Plane count as two.
    /// </summary>
    private const int MaxLen = 1000;

    public string Codigo => "CFDI40-CP-MER-005";
    public string Descripcion => "Carta Porte: la Descripcion de cada mercancía es obligatoria (máx. 1000 caracteres).";
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var mercancias = ctx.Traslado!.CartaPorte!.Mercancias.Mercancias;

        for (var i = 0; i < mercancias.Count; i++)
        {
            var desc = mercancias[i].Descripcion;
            // IsNullOrWhiteSpace runs first, so desc is non-null by the time Length is read, and a
            // whitespace-only description fails as empty. The message does not say which of the
            // two cases occurred.
            if (string.IsNullOrWhiteSpace(desc) || desc.Length > MaxLen)
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Mercancía #{i + 1}: Descripcion inválida (vacía o > {MaxLen} caracteres).",
                    "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Mercancia/@Descripcion",
                    new Dictionary<string, object?> { ["indiceMercancia"] = i });
            }
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
