/*
 * Flags an Egreso Documento that carries CondicionesDePago. AplicaA limits the rule to Egreso
 * documents with a non-null Documento, which is why Validar can dereference it directly.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Abstractions.Codigos;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Documento;

public sealed class ReglaTipoDeComprobanteESinCondicionesDePago : IReglaSat
{
    public string Codigo => "CFDI40-D-COND-001";
    public string Descripcion => "NC no debe llevar CondicionesDePago (Apéndice 5).";
    public CategoriaRegla Categoria => CategoriaRegla.Documento;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Documento &&
        ctx.Documento is not null &&
        string.Equals(ctx.Documento.TipoDeComprobante, TipoComprobanteSat.Egreso, StringComparison.Ordinal);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var doc = ctx.Documento!;
        // Null, empty or whitespace-only values count as omitted and pass.
        if (!string.IsNullOrWhiteSpace(doc.CondicionesDePago))
        {
            return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
                $"NC trae CondicionesDePago='{doc.CondicionesDePago}'; debe omitirse en E.",
                xpath: null,
                datos: new Dictionary<string, object?> { ["condicionesDePago"] = doc.CondicionesDePago });
        }
        return ResultadoRegla.Ok(Codigo);
    }
}
