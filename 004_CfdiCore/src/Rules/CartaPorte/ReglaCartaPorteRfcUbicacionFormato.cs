/*
 * Checks that the RFCRemitenteDestinatario of every Ubicacion in a transfer's Carta Porte passes
 * FormatosRfc.EsValido. It returns a Fatal failure at the first location that does not pass.
 * AplicaA admits only Traslado contexts that carry a CartaPorte, and Validar relies on that with
 * null-forgiving dereferences, so Validar must only run after AplicaA returned true.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Comunes;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-UBI-003 · SAT Carta Porte 3.1 §2.x.3.2 (Anexo 20).
/// <para>
/// El campo <c>RFCRemitenteDestinatario</c> de cada <c>Ubicacion</c> debe ser un RFC válido
/// (12 caracteres PM ó 13 PF).
/// </para>
/// </summary>
public sealed class ReglaCartaPorteRfcUbicacionFormato : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-UBI-003";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: RFCRemitenteDestinatario debe tener formato RFC válido.";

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

        // Only the first bad location is reported. With three locations where the second is
        // invalid, the message names "Ubicacion #2" and indiceUbicacion is 1. An empty Ubicaciones
        // list passes.
        for (int i = 0; i < cp.Ubicaciones.Count; i++)
        {
            // A null RFC goes unchanged to FormatosRfc.EsValido. The failure data shows it as
            // "(null)".
            string? rfc = cp.Ubicaciones[i].RFCRemitenteDestinatario;
            if (!FormatosRfc.EsValido(rfc))
            {
                return ResultadoRegla.Falla(
                    Codigo,
                    SeveridadPorDefecto,
                    $"Ubicacion #{i + 1}: RFCRemitenteDestinatario='{rfc}' no tiene formato RFC válido.",
                    xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Ubicaciones/cartaporte31:Ubicacion/@RFCRemitenteDestinatario",
                    datos: new Dictionary<string, object?>
                    {
                        ["indiceUbicacion"] = i,
                        ["rfc"] = rfc ?? "(null)",
                    });
            }
        }

        // Reached only when every location passed the format check.
        return ResultadoRegla.Ok(Codigo);
    }
}
