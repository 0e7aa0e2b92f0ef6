using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;
using Cfdi.Core.Rules.Helpers;

namespace Cfdi.Core.Rules.Factura;

/// <summary>
/// PUB-001: el nodo InformacionGlobal es OBLIGATORIO cuando el comprobante
/// es una factura de Ingreso (I) emitida al RFC genérico XAXX010101000 con
/// nombre "PÚBLICO EN GENERAL".
///
/// Codigo registrado: CFDI40-F-PUB-001.
/// Severidad por defecto: Fatal.
///
/// Validación local: no toca red ni XSD.
/// </summary>
public sealed class ReglaInformacionGlobalPublicoEnGeneral : IReglaSat
{
    public string Codigo => "CFDI40-F-PUB-001";

    public string Descripcion =>
        "Factura Ingreso a XAXX010101000 con Nombre 'PÚBLICO EN GENERAL' requiere el nodo InformacionGlobal.";

    public CategoriaRegla Categoria => CategoriaRegla.Factura;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <summary>
    /// El detonador es binario: el caso genérico (RFC+nombre) dispara la
    /// regla; cualquier otra combinación la deja inerte. No se modula por
    /// catálogo porque la propia ausencia del nodo es la infracción.
    /// </summary>
    public bool AplicaA(ContextoCfdi ctx) =>
        ctx.Tipo == TipoComprobante.Factura &&
        ctx.Factura is not null &&
        string.Equals(ctx.Factura.TipoDeComprobante, "I", StringComparison.OrdinalIgnoreCase) &&
        string.Equals(ctx.Factura.Receptor.Rfc, "XAXX010101000", StringComparison.OrdinalIgnoreCase) &&
        NombrePublicoEnGeneral.Es(ctx.Factura.Receptor.Nombre);

    /// <summary>
    /// AplicaA triggers only when three things hold: type "I", the generic RFC, and the generic
    /// name. Type and RFC are compared ignoring case. Together with IG-005 and IG-006, this ties
    /// the node and the generic receptor in both directions.
    /// </summary>
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var factura = ctx.Factura!;

        // Only the presence of the node is checked here. Its contents are judged by IG-001,
        // IG-002, IG-004 and IG-007.
        if (factura.InformacionGlobal is not null)
        {
            return ResultadoRegla.Ok(Codigo);
        }

        // The data echoes the three values that triggered the rule, so the report explains why the
        // node was required.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "Cuando el TipoDeComprobante es Ingreso, el RFC del receptor es 'XAXX010101000' y el " +
            "Nombre es 'PÚBLICO EN GENERAL', el nodo InformacionGlobal debe existir.",
            null, // ausencia de un nodo completo, no de un atributo
            new Dictionary<string, object?>
            {
                ["rfcReceptor"] = factura.Receptor.Rfc,
                ["nombreReceptor"] = factura.Receptor.Nombre,
                ["tipoDeComprobante"] = factura.TipoDeComprobante,
            });
    }
}
