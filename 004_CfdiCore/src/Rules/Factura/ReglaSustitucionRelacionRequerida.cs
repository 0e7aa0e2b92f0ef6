using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// CFDI40-F-SUS-001: una factura que <b>sustituye</b> a un CFDI previo — refacturación — debe declararlo
/// en <c>cfdi:CfdiRelacionados</c> con <c>TipoRelacion</c> "04" (<i>Sustitución de los CFDI previos</i>)
/// y el <c>UUID</c> del predecesor. Cancelar y reemitir es el caso típico: sin esta relación el SAT ve el
/// comprobante nuevo sin vínculo con el anterior, y el receptor no puede agrupar la cadena fiscal.
///
/// Opt-in por contexto: <c>ContextoCfdi.Factura.UuidSustituido</c> trae el UUID del predecesor. Cuando
/// viene vacío la regla se omite — sin compañero declarado no hay nada que exigir. Severidad <b>Fatal</b>:
/// omitir la relación invalida la sustitución.
/// </summary>
public sealed class ReglaSustitucionRelacionRequerida : IReglaSat
{
    private const string TipoSustitucion = "04";

    public string Codigo => "CFDI40-F-SUS-001";

    public string Descripcion =>
        "Factura que sustituye a un CFDI previo (refacturación) debe declararlo con CfdiRelacionados " +
        "TipoRelacion '04' y el UUID del predecesor.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// The rule does not look at ctx.Tipo; it runs for any context whose Factura carries a
    /// non-blank UuidSustituido.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx)
    {
        var factura = ctx.Factura;
        return factura is not null && !string.IsNullOrWhiteSpace(factura.UuidSustituido);
    }

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;
        // The value is trimmed before comparing. UUIDs are matched ignoring case, so "ABC" and "
        // abc " are equal.
        var esperado = factura.UuidSustituido!.Trim();

        // TipoRelacion "04" con el UUID del predecesor. El tipo por item manda; el del encabezado del
        // Comprobante (si lo hay) es el valor por omisión que aplica a los items que no traen el suyo.
        var cumple = factura.CfdiRelacionados is { Count: > 0 } relaciones
            && factura.CfdiRelacionados.Any(r =>
                string.Equals((r.Uuid ?? "").Trim(), esperado, StringComparison.OrdinalIgnoreCase)
                && string.Equals(TipoRelacionEfectivo(r, factura.TipoRelacion), TipoSustitucion, StringComparison.Ordinal));

        if (cumple)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            mensaje:
                $"La factura sustituye al CFDI {esperado} (refacturación) pero no lo declara con " +
                $"CfdiRelacionados TipoRelacion '{TipoSustitucion}'. Cancelar y reemitir es sustitución: " +
                "sin la relación, el SAT ve el comprobante nuevo desligado del que reemplaza.",
            xpath: "/cfdi:Comprobante/cfdi:CfdiRelacionados",
            datos: new Dictionary<string, object?>
            {
                ["tipoRelacionEsperado"] = TipoSustitucion,
                ["uuidSustituido"] = esperado,
            });
    }

    /// <summary>
    /// An item's own TipoRelacion overrides the one on the header; the header value applies only
    /// when the item's is null or empty.
    /// </summary>
    private static string? TipoRelacionEfectivo(UuidRelacionadoDto r, string? tipoRelacionComprobante) =>
        !string.IsNullOrEmpty(r.TipoRelacion) ? r.TipoRelacion : tipoRelacionComprobante;
}
