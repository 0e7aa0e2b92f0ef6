using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// `TipoDeComprobante` debe estar en el catálogo c_TipoDeComprobante del SAT: I (Ingreso),
/// E (Egreso), T (Traslado), N (Nómina), P (Pago). El XSD ya valida esto, pero duplicar
/// la regla en el motor documenta la obligación CFDI 4.0 y protege ante XML que salte XSD.
/// </summary>
public sealed class ReglaTipoDeComprobanteCatalogo : IReglaSat
{
    /// <summary>
    /// Ordinal set, so the keys are case-sensitive: "i" is rejected even though "I" is valid.
    /// </summary>
    private static readonly HashSet<string> ClavesValidas = new(StringComparer.Ordinal)
    {
        "I", "E", "T", "N", "P"
    };

    public string Codigo => "CFDI40-COM-TDC-001";
    public string Descripcion => "TipoDeComprobante debe estar en el catálogo c_TipoDeComprobante: I, E, T, N, P.";
    public CategoriaRegla Categoria => CategoriaRegla.Comun;
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// Applies whenever a Factura or Documento exposes a non-null TipoDeComprobante. Other context
    /// types never reach Validar.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) => ExtraerTipo(ctx) is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var tipo = ExtraerTipo(ctx)!;
        // An empty string is non-null, so it reaches this lookup and fails as an unknown key.
        if (ClavesValidas.Contains(tipo)) return ResultadoRegla.Ok(Codigo);

        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"TipoDeComprobante '{tipo}' no está en el catálogo c_TipoDeComprobante del SAT (claves válidas: I, E, T, N, P).",
            null,
            new Dictionary<string, object>
            {
                ["clave"] = tipo!,
                ["clavesValidas"] = string.Join(",", ClavesValidas)
            });
    }

    private static string? ExtraerTipo(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura => ctx.Factura?.TipoDeComprobante,
        TipoComprobante.Documento => ctx.Documento?.TipoDeComprobante,
        _ => null
    };
}
