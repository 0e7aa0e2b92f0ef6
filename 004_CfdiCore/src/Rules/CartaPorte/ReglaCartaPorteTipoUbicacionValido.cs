/*
 * Checks that the TipoUbicacion of each Ubicacion in a transfer's Carta Porte is exactly "Origen"
 * or "Destino". It stops with a Fatal failure at the first other value. Like the other Carta Porte
 * rules, it depends on AplicaA having confirmed a Traslado with a CartaPorte before Validar
 * dereferences them.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-UBI-002 · SAT Carta Porte 3.1 §2.x.3.2 (Anexo 20).
/// <para>
/// El atributo <c>TipoUbicacion</c> de cada <c>Ubicacion</c> debe ser exactamente
/// <c>"Origen"</c> o <c>"Destino"</c>. Cualquier otro valor es inválido.
/// </para>
/// </summary>
public sealed class ReglaCartaPorteTipoUbicacionValido : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-UBI-002";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: TipoUbicacion debe ser 'Origen' o 'Destino'.";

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
        CartaPorteDto cp = ctx.Traslado!.CartaPorte!;

        // An empty list passes here. Whether at least one Origen and one Destino exist is left to
        // CFDI40-CP-UBI-001.
        for (int i = 0; i < cp.Ubicaciones.Count; i++)
        {
            string tipo = cp.Ubicaciones[i].TipoUbicacion;
            // String == is ordinal and case-sensitive, so "origen" or "Destino " with a trailing
            // space fail. With types ["Origen", "destino"], the failure names Ubicacion #2 at
            // index 1.
            if (tipo != "Origen" && tipo != "Destino")
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Ubicacion #{i + 1}: TipoUbicacion='{tipo}' debe ser 'Origen' o 'Destino'.",
                    xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Ubicaciones/cartaporte31:Ubicacion/@TipoUbicacion",
                    datos: new Dictionary<string, object?>
                    {
                        ["indiceUbicacion"] = i,
                        ["tipoUbicacion"] = tipo,
                    });
            }
        }

        // Reached only when every location has one of the two accepted values.
        return ResultadoRegla.Ok(Codigo);
    }
}
