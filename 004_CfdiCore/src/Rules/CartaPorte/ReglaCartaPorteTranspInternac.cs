using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-INT-001 · SAT Carta Porte 3.1 §2.x.1 (Anexo 20).
/// <para>
/// El atributo <c>TranspInternac</c> del nodo raíz <c>CartaPorte</c> es obligatorio y debe ser
/// exactamente <c>"Sí"</c> o <c>"No"</c>. Cualquier otro literal produce fallo Fatal porque el
/// PAC rechazará la timbrada.
/// </para>
/// </summary>
public sealed class ReglaCartaPorteTranspInternac : IReglaSat
{
    /// <summary>
    /// The accented "Sí" is compared ordinally, so "Si" without the accent, or a decomposed "S"
    /// plus combining accent, does not match.
    /// </summary>
    private const string Si = "Sí";
    private const string No = "No";

    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-INT-001";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: TranspInternac debe ser 'Sí' o 'No'.";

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
        // Null becomes the empty string so that the message shows '' and the attribute fails. The
        // context still records the raw value, which may be null.
        string valor = cp.TranspInternac ?? string.Empty;

        // Only the two exact literals pass. Case variants such as "no" or "NO" fail.
        if (string.Equals(valor, Si, StringComparison.Ordinal) ||
            string.Equals(valor, No, StringComparison.Ordinal))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"TranspInternac='{valor}' debe ser exactamente 'Sí' o 'No' (Carta Porte 3.1).",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/@TranspInternac",
            datos: new Dictionary<string, object?> { ["transpInternac"] = cp.TranspInternac });
    }
}
