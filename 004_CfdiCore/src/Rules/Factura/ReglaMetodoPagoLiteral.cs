using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// El catálogo c_MetodoPago tiene exactamente dos entradas: PUE y PPD. Un
/// comprobante con MetodoPago="PXX" sería rechazado por el PAC; la regla lo
/// detecta pre-firma.
///
/// Código registrado: CFDI40-F-MET-003.
/// </summary>
public sealed class ReglaMetodoPagoLiteral : IReglaSat
{
    /// <summary>
    /// The set is ordinal, so "pue" or "ppd" fails here even though MET-001 and MET-002 match those
    /// values ignoring case.
    /// </summary>
    private static readonly HashSet<string> MetodosPermitidos =
        new(StringComparer.Ordinal) { "PUE", "PPD" };

    public string Codigo => "CFDI40-F-MET-003";

    public string Descripcion => "MetodoPago debe ser 'PUE' o 'PPD' case-sensitive.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura && ctx.Factura is not null;

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // A missing MetodoPago becomes an empty string. That is not in the set, so absence fails
        // and is reported as ''.
        var metodo = ctx.Factura!.MetodoPago ?? string.Empty;

        if (MetodosPermitidos.Contains(metodo))
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            $"MetodoPago '{metodo}' no es válido. Esperado 'PUE' o 'PPD'.",
            "/cfdi:Comprobante/@MetodoPago",
            new Dictionary<string, object?>
            {
                ["metodoPago"] = metodo,
            });
    }
}
