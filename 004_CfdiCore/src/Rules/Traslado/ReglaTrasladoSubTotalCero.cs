/*
 * Fails a Traslado, fatally, when its SubTotal is anything but zero, recording the value under
 * subTotal. It runs only when the context is a Traslado with its DTO present.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-SUB-001: el SubTotal de un Traslado siempre debe ser 0
/// (CFDI40109).
/// </summary>
public sealed class ReglaTrasladoSubTotalCero : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-T-SUB-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado (T) exige SubTotal=0 (CFDI40109).";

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
        // Decimal equality ignores scale, so 0.00 counts as zero, while 0.001 or any negative
        // value fails.
        if (dto.SubTotal != 0m)
        {
            return ResultadoRegla.Falla(
                Codigo, SeveridadPorDefecto,
                $"Traslado (T) exige SubTotal=0; se encontró {dto.SubTotal}. CFDI40109.",
                null,
                new Dictionary<string, object?> { ["subTotal"] = dto.SubTotal });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
