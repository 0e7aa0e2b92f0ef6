/*
 * Accepts only TipoDeComprobante "I", "E" or "T" on invoices with the CCE complement, and reports
 * any other value.
 */
using System.Collections.Generic;
using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// CCE101: con complemento CCE el TipoDeComprobante debe ser "I" (Ingreso), "E" (Egreso)
/// o "T" (Traslado). Codigo: CFDI40-CCE-101.
/// </summary>
public sealed class ReglaTipoComprobanteCce : IReglaSat
{
    /// <summary>
    /// The ordinal comparer makes lowercase "i" or a padded " I" fail.
    /// </summary>
    private static readonly HashSet<string> Permitidos = new(StringComparer.Ordinal) { "I", "E", "T" };

    public string Codigo => "CFDI40-CCE-101";

    public string Descripcion => "Con complemento CCE, TipoDeComprobante debe ser I, E o T.";

    public CategoriaRegla Categoria => CategoriaRegla.ComercioExterior;

    public NivelSeveridad SeveridadPorDefecto => NivelSeveridad.Fatal;

    public bool AplicaA(ContextoCfdi ctx) => AplicaCce.Tiene(ctx);

    public ResultadoRegla Validar(ContextoCfdi ctx)
    {
        var tipo = ctx.Factura.TipoDeComprobante;
        // A null TipoDeComprobante is not in the set, so it fails rather than throwing.
        if (Permitidos.Contains(tipo))
            return ResultadoRegla.Ok(Codigo);

        // The message and datos echo the received value so the rejected type is visible to the
        // caller.
        return ResultadoRegla.Falla(Codigo, SeveridadPorDefecto,
            $"TipoDeComprobante '{tipo}' no es válido con complemento CCE; debe ser I, E o T.",
            datos: new Dictionary<string, object?> { ["tipoDeComprobante"] = tipo });
    }
}
