using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-DIS-002 · SAT Carta Porte 3.1 §2.x.4 (Anexo 20).
/// <para>
/// <c>TotalDistRec</c> debe coincidir con la suma de <c>DistanciaRecorrida</c> en los destinos
/// (ubicaciones con <c>TipoUbicacion="Destino"</c>). La comparación usa la tolerancia de
/// <c>ToleranciaDecimal</c> para compensar redondeos.
/// </para>
/// </summary>
public sealed class ReglaCartaPorteTotalDistRecCuadra : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-DIS-002";

    /// <inheritdoc />
    public string Descripcion =>
        "Carta Porte: TotalDistRec debe cuadrar con la suma de DistanciaRecorrida de los Destinos.";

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
        // This assumes AplicaA ran first, so Traslado and CartaPorte are non-null.
        CartaPorteDto cp = ctx.Traslado!.CartaPorte!;

        // Only locations whose type is exactly "Destino" are summed. A destination without
        // DistanciaRecorrida counts as 0. For example, destinations of 120.5 and null against an
        // origin of 50 sum to 120.5.
        decimal sumaDestinos = cp.Ubicaciones
            .Where(u => u.TipoUbicacion == "Destino")
            .Sum(u => u.DistanciaRecorrida ?? 0m);

        // Equality uses ToleranciaDecimal rather than ==, so small rounding differences still
        // pass. With no destinations the sum is 0, and the rule passes only if TotalDistRec is
        // also about 0.
        if (ToleranciaDecimal.AproximadamenteIgual(cp.TotalDistRec, sumaDestinos))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"TotalDistRec={cp.TotalDistRec} no cuadra con la suma de DistanciaRecorrida " +
            $"de los Destinos ({sumaDestinos}).",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/@TotalDistRec",
            datos: new Dictionary<string, object?>
            {
                ["totalDistRec"] = cp.TotalDistRec,
                ["sumaDestinos"] = sumaDestinos,
            });
    }
}
