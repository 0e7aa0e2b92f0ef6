/*
 * A Traslado passes only when its Total is zero. Otherwise it gets one fatal result holding the
 * value under total.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-TOT-001: el Total de un Traslado siempre debe ser 0
/// (CFDI40119).
/// </summary>
public sealed class ReglaTrasladoTotalCero : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-T-TOT-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado (T) exige Total=0 (CFDI40119).";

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
        // 0.00 equals 0m and passes. No tolerance applies here, so even 0.01 fails.
        if (dto.Total != 0m)
        {
            return ResultadoRegla.Falla(
                Codigo, SeveridadPorDefecto,
                $"Traslado (T) exige Total=0; se encontró {dto.Total}. CFDI40119.",
                null,
                new Dictionary<string, object?> { ["total"] = dto.Total });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
