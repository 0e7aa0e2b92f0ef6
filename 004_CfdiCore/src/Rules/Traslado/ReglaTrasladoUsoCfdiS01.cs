using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Traslado;

/// <summary>
/// CFDI40-T-USO-001: el atributo UsoCFDI de un Traslado debe venir en S01
/// (Apéndice 4 Anexo 20). Cualquier otro valor es causal de rechazo.
/// </summary>
public sealed class ReglaTrasladoUsoCfdiS01 : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-T-USO-001";

    /// <inheritdoc />
    public string Descripcion =>
        "Traslado (T) exige UsoCFDI=S01 (Apéndice 4).";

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
        // Ordinal and untrimmed: lowercase "s01", padded values and null are rejected. The found
        // value is echoed in quotes so that empty values remain visible.
        if (!string.Equals(dto.UsoCFDI, "S01", StringComparison.Ordinal))
        {
            return ResultadoRegla.Falla(
                Codigo, SeveridadPorDefecto,
                $"Traslado (T) exige UsoCFDI=S01; " +
                $"se encontró '{dto.UsoCFDI}'. Apéndice 4 Anexo 20.",
                null,
                new Dictionary<string, object?> { ["usoCFDI"] = dto.UsoCFDI });
        }

        return ResultadoRegla.Ok(Codigo);
    }
}
