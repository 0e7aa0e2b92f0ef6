using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CFDI40-CCE-106 — Una factura con complemento ComercioExterior no puede declarar
/// Información Global (la operación la rige su propia estructura CCE).
/// </summary>
public sealed class ReglaCceSinInformacionGlobal : IReglaSat
{
    public string Codigo => "CFDI40-CCE-106";
    public string Descripcion => "Factura con CCE no admite Información Global.";
    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Any non-null InformacionGlobal object fails, whatever its contents.
        if (ctx.Factura!.InformacionGlobal is null) return ResultadoRegla.Ok(Codigo);
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            "Una Factura con complemento ComercioExterior no admite Información Global.");
    }
}
