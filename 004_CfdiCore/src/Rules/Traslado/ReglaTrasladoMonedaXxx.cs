/*
 * Fails a Traslado, fatally, unless its Moneda equals "XXX". It runs only when the context is a
 * Traslado with its DTO present, and it reports the value found under the key moneda.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-MON-001: el atributo Moneda del Traslado debe ser XXX
/// (Apéndice 4 Anexo 20).
/// </summary>
public sealed class ReglaTrasladoMonedaXxx : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-T-MON-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado (T) exige Moneda=XXX (Apéndice 4).";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Traslado;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var dto = ctx.Traslado!;
        // The comparison is ordinal with no trimming, so "xxx", " XXX" or a null Moneda all fail.
        if (!string.Equals(dto.Moneda, "XXX", StringComparison.Ordinal))
        {
            return ResultadoRegla.Falla(
                Codigo, SeveridadPorDefecto,
                $"Traslado (T) exige Moneda=XXX; se encontró '{dto.Moneda}'. Apéndice 4 Anexo 20.",
                null,
                new Dictionary<string, object?> { ["moneda"] = dto.Moneda });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
