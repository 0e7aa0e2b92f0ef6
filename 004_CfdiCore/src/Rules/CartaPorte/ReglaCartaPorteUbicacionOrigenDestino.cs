using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-UBI-001 · SAT Carta Porte 3.1 §2.x.3 (Anexo 20).
/// <para>
/// Toda Carta Porte debe traer al menos una <c>Ubicacion</c> de tipo "Origen" y al menos
/// una de tipo "Destino". Es el mínimo viable del flujo de transporte; sin estas dos
/// ubicaciones el PAC y la PPT rechazan el CFDI.
/// </para>
/// </summary>
public sealed class ReglaCartaPorteUbicacionOrigenDestino : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-UBI-001";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: debe existir al menos una ubicación Origen y una Destino.";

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
        // The matches are exact and case-sensitive. An empty Ubicaciones list makes both flags
        // false.
        bool tieneOrigen  = cp.Ubicaciones.Any(u => u.TipoUbicacion == "Origen");
        bool tieneDestino = cp.Ubicaciones.Any(u => u.TipoUbicacion == "Destino");

        if (tieneOrigen && tieneDestino)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // Both flags go into the message and the context, so the caller can tell which side is
        // missing.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"Carta Porte requiere al menos un Origen y un Destino " +
            $"(tieneOrigen={tieneOrigen}, tieneDestino={tieneDestino}).",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Ubicaciones",
            datos: new Dictionary<string, object?>
            {
                ["tieneOrigen"]  = tieneOrigen,
                ["tieneDestino"] = tieneDestino,
            });
    }
}
