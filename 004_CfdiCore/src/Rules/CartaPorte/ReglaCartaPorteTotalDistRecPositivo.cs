/*
 * Requires the Carta Porte TotalDistRec of a transfer to be strictly greater than zero, and fails
 * Fatal otherwise. Only the sign is checked here, not digit counts. Whether it matches the
 * destination distances is checked by CFDI40-CP-DIS-002.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-DIS-001 · SAT Carta Porte 3.1 §2.x.4 (Anexo 20).
/// <para>
/// El nodo <c>CartaPorte</c> requiere <c>TotalDistRec</c> (decimal &gt; 0, 3 dígitos enteros + 6
/// decimales).
/// </para>
/// </summary>
public sealed class ReglaCartaPorteTotalDistRecPositivo : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-DIS-001";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: TotalDistRec debe ser mayor que cero.";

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

        // Zero fails as well as negative values. For example, TotalDistRec 0 yields a failure
        // whose data carries totalDistRec = 0.
        if (cp.TotalDistRec > 0m)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"TotalDistRec={cp.TotalDistRec} debe ser mayor que cero (Carta Porte 3.1).",
            xpath: "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/@TotalDistRec",
            datos: new Dictionary<string, object?>
            {
                ["totalDistRec"] = cp.TotalDistRec,
            });
    }
}
