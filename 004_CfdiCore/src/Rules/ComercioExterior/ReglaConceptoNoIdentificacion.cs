/*
 * Requires every concept of a foreign-trade invoice to carry a NumeroIdentificacion, and fails
 * fatally on the first concept that lacks one.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-151 — Todo concepto de una factura con CCE debe declarar
/// <c>NumeroIdentificacion</c> (clave del catálogo de productos o llave propia).
/// </summary>
public sealed class ReglaConceptoNoIdentificacion : IReglaSat
{
    public string Codigo => "CFDI40-CCE-151";
    public string Descripcion => "Todo concepto de una Factura con CCE debe declarar NumeroIdentificacion.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Null, empty or whitespace-only values count as missing. FirstOrDefault gives null when
        // every concept has a value or the list is empty, which leads to Ok. A failure names the
        // concept by its Descripcion, not by its position.
        var primero = ctx.Factura!.Conceptos.FirstOrDefault(c => string.IsNullOrWhiteSpace(c.NumeroIdentificacion));
        if (primero is null) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"El concepto '{primero.Descripcion}' no declara NumeroIdentificacion, requerido en facturas con Comercio Exterior.", null,
            new Dictionary<string, object> { ["descripcion"] = primero.Descripcion });
    }
}
