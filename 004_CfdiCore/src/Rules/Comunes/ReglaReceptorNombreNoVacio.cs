/*
 * Checks that the receptor of a comprobante has a non-blank Nombre. AplicaA and Validar share
 * ExtraerReceptor: AplicaA passes only when it finds a receptor, and Validar reads that same
 * receptor again, so a Pago or an unknown type never reaches validation.
 */
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.Comunes;

/// <summary>
/// Regla de reclasificación — CFDI40-COM-NOM-001 (esencial CASH-FIRO).
/// El nombre del receptor (<c>Nombre</c> en CFDI 4.0) es obligatorio.
///
/// <para>
/// <b>Cobertura:</b> Factura, Documento, Traslado conservan `Receptor` en sus DTOs.
/// </para>
/// </summary>
public sealed class ReglaReceptorNombreNoVacio : IReglaSat
{
    /// <inheritdoc />
    public string Codigo => "CFDI40-COM-NOM-001";

    /// <inheritdoc />
    public string Descripcion => "El nombre del receptor es obligatorio en CFDI 4.0.";

    /// <inheritdoc />
    public CategoriaRegla Categoria => CategoriaRegla.Comun;

    /// <inheritdoc />
    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    /// <inheritdoc />
    public bool AplicaA(ContextoCfdi ctx) => ExtraerReceptor(ctx) is not null;

    /// <inheritdoc />
    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        // Assumes AplicaA returned true for this context; called alone with no receptor, the later
        // member access would throw.
        var receptor = ExtraerReceptor(ctx)!;
        // A null Nombre becomes empty, and a name of only spaces such as "   " trims to "" and
        // fails.
        var nombre = (receptor.Nombre ?? string.Empty).Trim();

        if (!string.IsNullOrWhiteSpace(nombre))
            return ResultadoRegla.Ok(Codigo);

        // No XPath is given; the RFC becomes empty when absent.
        return ResultadoRegla.Falla(
            Codigo,
            SeveridadPorDefecto,
            "El nombre del receptor está vacío. CFDI 4.0 lo exige como obligatorio.",
            null,
            new Dictionary<string, object> { ["rfcReceptor"] = receptor.Rfc ?? string.Empty });
    }

    /// <summary>
    /// The guards map a matching Tipo with a null DTO to null, so the rule is skipped rather than
    /// throwing.
    /// </summary>
    private static ReceptorDto? ExtraerReceptor(ContextoCfdi ctx) => ctx.Tipo switch
    {
        TipoComprobante.Factura when ctx.Factura is not null => ctx.Factura.Receptor,
        TipoComprobante.Documento when ctx.Documento is not null => ctx.Documento.Receptor,
        TipoComprobante.Traslado when ctx.Traslado is not null => ctx.Traslado.Receptor,
        _ => null
    };
}
