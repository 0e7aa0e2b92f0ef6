/*
 * Walks the Carta Porte locations in list order. Each Destino must carry a DistanciaRecorrida
 * between 0.01 and 99999 inclusive, and each Origen must carry none. The first offending location
 * ends the scan with a fatal failure built by the private Falla helper. Locations of any other
 * type are not checked. Validar relies on AplicaA having confirmed that the Traslado and Carta
 * Porte are present.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-UBI-005. En cada <c>Ubicacion</c> con <c>TipoUbicacion=Destino</c> es
/// obligatorio declarar <c>DistanciaRecorrida</c> en el rango
/// <c>[0.01 km, 99999 km]</c>; cualquier valor entero o decimal dentro del
/// rango es válido. En ubicaciones <c>Origen</c> el campo está prohibido.
/// </summary>
public sealed class ReglaCartaPorteDistanciaRecorrida : IReglaSat
{
    private const decimal Min = 0.01m;
    private const decimal Max = 99999m;

    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-UBI-005";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: DistanciaRecorrida obligatoria en Destino (0.01–99999) y ausente en Origen.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cp = ctx.Traslado!.CartaPorte!;
        for (var i = 0; i < cp.Ubicaciones.Count; i++)
        {
            var u = cp.Ubicaciones[i];
            // The type comparison is ordinal and case-sensitive, so a value such as 'destino'
            // counts as neither Destino nor Origen and is skipped.
            if (u.TipoUbicacion == "Destino")
            {
                // A null distance fails the pattern match, so a missing value on a Destino is
                // reported the same way as an out-of-range one. For example, 0.005 fails, while
                // 0.01 and 99999 both pass.
                if (u.DistanciaRecorrida is { } d
                    && d >= Min
                    && d <= Max)
                {
                    continue;
                }

                // The message numbers locations from one, but the data keeps the zero-based index.
                // For example, the third location reads '#3' with indiceUbicacion 2.
                return Falla(i, u.TipoUbicacion, u.DistanciaRecorrida,
                    $"Ubicacion #{i + 1} (Destino): DistanciaRecorrida='{u.DistanciaRecorrida?.ToString() ?? "(null)"}' " +
                    $"debe estar en el rango [{Min}, {Max}].");
            }

            if (u.TipoUbicacion == "Origen" && u.DistanciaRecorrida is not null)
            {
                return Falla(i, u.TipoUbicacion, u.DistanciaRecorrida,
                    $"Ubicacion #{i + 1} (Origen): no debe declarar DistanciaRecorrida " +
                    $"(valor='{u.DistanciaRecorrida}').");
            }
        }

        // Reached only when every location passed, which includes an empty location list.
        return ResultadoRegla.Ok(Codigo);
    }

    /// <summary>
    /// Every failure shares one XPath that names the attribute but not the location, so the index
    /// in the data tells them apart. The distance is stored as text, or '(null)' when absent.
    /// </summary>
    private ResultadoRegla Falla(int i, string tipo, decimal? distancia, string mensaje)
        => ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje,
            "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Ubicaciones/cartaporte31:Ubicacion/@DistanciaRecorrida",
            new Dictionary<string, object?>
            {
                ["indiceUbicacion"] = i,
                ["tipoUbicacion"] = tipo,
                ["distancia"] = distancia?.ToString() ?? "(null)",
            });
}
