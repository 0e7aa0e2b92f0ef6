/*
 * Checks that the vehicle model year in the Carta Porte autotransport identification falls in the
 * inclusive range 1900 to 2099. Out-of-range years give a fatal failure that carries the
 * attribute's XPath and the offending year. AplicaA limits the rule to traslado documents that
 * carry a Carta Porte. Validar dereferences those parts with the null-forgiving operator, so
 * callers must pass AplicaA before calling Validar.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.CartaPorte;

/// <summary>
/// CFDI40-CP-AUT-004. <c>AnioModeloVM</c> debe ser un entero de cuatro dígitos
/// entre 1900 y 2099.
/// </summary>
public sealed class ReglaCartaPorteAnioModeloVm : IReglaSat
{
    /// <summary>
    /// Both bounds are inclusive: 1900 and 2099 pass, while 1899 and 2100 fail.
    /// </summary>
    private const int Min = 1900;
    private const int Max = 2099;

    /// <inheritdoc />
    public string Codigo => "CFDI40-CP-AUT-004";

    /// <inheritdoc />
    public string Descripcion => "Carta Porte: AnioModeloVM debe estar entre 1900 y 2099.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.CartaPorte;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx)
        => ctx.Tipo == TipoComprobante.Traslado && ctx.Traslado is not null && ctx.Traslado.CartaPorte is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Without a prior AplicaA check, a null Traslado or CartaPorte throws here instead of
        // producing a failure result.
        var iv = ctx.Traslado!.CartaPorte!.Mercancias.Autotransporte.IdentificacionVehicular;
        var anio = iv.AnioModeloVM;
        if (anio >= Min && anio <= Max)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"AnioModeloVM={iv.AnioModeloVM} debe estar entre {Min} y {Max}.",
            "/cfdi:Comprobante/cfdi:Complemento/cartaporte31:CartaPorte/cartaporte31:Mercancias/cartaporte31:Autotransporte/cartaporte31:IdentificacionVehicular/@AnioModeloVM",
            new Dictionary<string, object?>
            {
                ["anioModeloVm"] = iv.AnioModeloVM,
            });
    }
}
