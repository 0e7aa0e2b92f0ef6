/*
 * Requires the country in the CCE issuer's address to be exactly "MEX". It uses no catalog, and on
 * failure it puts the declared value in datos.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Attributes;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-125: El Pais del domicilio del emisor del CCE debe ser MEX (México).
///
/// Referencia: regla 125 del dump SAT.
/// </summary>
[ReglaSat("CFDI40-CCE-125")]
public sealed class ReglaEmisorPaisMex : IReglaSat
{
    public string Codigo => "CFDI40-CCE-125";
    public string Descripcion => "El domicilio del emisor del complemento debe estar en México.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var cce = ctx.Factura.ComercioExterior;
        var pais = cce.Emisor.Domicilio.Pais;
        // The comparison is ordinal, case-sensitive and untrimmed: "MEX" passes, while "mex", "
        // MEX" or null fall through to the failure.
        if (pais == "MEX") return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(
            Codigo, SeveridadPorDefecto,
            $"El domicilio del emisor declara país '{pais}'; debe ser 'MEX'.",
            datos: new Dictionary<string, object?> { ["pais"] = pais });
    }
}
