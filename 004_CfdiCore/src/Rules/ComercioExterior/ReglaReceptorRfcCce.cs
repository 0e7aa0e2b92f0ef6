using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Comunes;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE107: el RFC del receptor del CCE (o el genérico XEXX010101000). Como mínimo el RFC
/// del receptor debe tener un formato válido. Codigo: CFDI40-CCE-107.
/// </summary>
public sealed class ReglaReceptorRfcCce : IReglaSat
{
    public string Codigo => "CFDI40-CCE-107";

    public string Descripcion => "RFC receptor con CCE debe ser XEXX010101000 o un RFC con formato válido.";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var rfc = ctx.Factura.Receptor.Rfc;
        // The generic foreign RFC passes only if FormatosRfc.EsValido accepts it, since this code
        // makes no separate exception for it.
        if (FormatosRfc.EsValido(rfc)) return ResultadoRegla.Ok(Codigo);
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"El RFC del receptor '{rfc}' no tiene formato válido para una Factura con complemento CCE.",
            datos: new Dictionary<string, object?> { ["rfc"] = rfc });
    }
}
