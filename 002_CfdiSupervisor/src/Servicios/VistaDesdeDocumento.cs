/*
 * Projects an ERP document DTO into a ComprobanteVista for the preview, without I/O. Construir
 * fills a "Comprobante" label/value section, appends the emitter and receiver sections built by
 * FormatoVista, then assembles a totals list, the concept rows and the related-CFDI lines, and
 * hands all of them to one ComprobanteVista. The tipo de comprobante key is described through
 * DescribirTipo, while the payment method and form keys go through ClavesSat.
 */
using System.Globalization;
using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Proyección pura de un <see cref="DocumentoDto"/> (la forma JSON de ERP) a la vista normalizada de la previa.
/// </summary>
internal static class VistaDesdeDocumento
{
    /// <summary>
    /// Shared es-MX culture for the internal folio and the exchange rate. With "N0" a folio of
    /// 12345 renders as "12,345", and "0.####" turns an exchange rate of 17.5000 into "17.5".
    /// </summary>
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Construye la proyección a partir de un documento (la forma JSON de ERP).</summary>
    public static ComprobanteVista Construir(DocumentoDto d)
    {
        ArgumentNullException.ThrowIfNull(d);

        var secciones = new List<SeccionVista>();

        // Comprobante.
        secciones.Add(new SeccionVista("Comprobante", new List<(string, string)>
        {
            ("Serie", d.Serie ?? string.Empty),
            ("Folio", d.FolioExterno),
            ("Folio interno", d.Folio.ToString("N0", CulturaMx)),
            ("Fecha", FormatoVista.Fecha(d.Fecha)),
            ("Tipo de comprobante", DescribirTipo(d.TipoDeComprobante)),
            ("Método de pago", ClavesSat.MetodoPago(d.MetodoPago)),
            ("Forma de pago", ClavesSat.FormaPago(d.FormaPago)),
            ("Condiciones de pago", d.CondicionesDePago ?? string.Empty),
            ("Moneda", d.Moneda),
            ("Tipo de cambio", d.TipoCambio?.ToString("0.####", CulturaMx) ?? string.Empty),
            ("Lugar de expedición", d.LugarExpedicion),
            ("Exportación", d.Exportacion),
        }));

        secciones.Add(FormatoVista.Emisor(d.Emisor));
        secciones.Add(FormatoVista.Receptor(d.Receptor, d.UsoCFDI));

        // Totales.
        var totales = new List<(string, string)>
        {
            ("Subtotal", FormatoVista.Importe(d.SubTotal, d.Moneda)),
        };
        // The aggregate header is added when the total is nonzero or there are per-rate lines. A 0
        // % breakdown with a 0.00 total therefore still gets its header.
        if (d.Impuestos.TotalImpuestosTrasladados != 0m || d.Impuestos.Trasladados.Count > 0)
            totales.Add(("Impuestos trasladados", FormatoVista.Importe(d.Impuestos.TotalImpuestosTrasladados, d.Moneda)));
        // Each per-rate line is indented four spaces beneath its aggregate. Transferred taxes are
        // described with no prefix; retained ones below use "Ret ".
        foreach (var t in d.Impuestos.Trasladados)
            totales.Add(("    " + FormatoVista.Describir(t, string.Empty), FormatoVista.Importe(t.Importe, d.Moneda)));
        if (d.Impuestos.TotalImpuestosRetenidos != 0m || d.Impuestos.Retenidos.Count > 0)
            totales.Add(("Impuestos retenidos", FormatoVista.Importe(d.Impuestos.TotalImpuestosRetenidos, d.Moneda)));
        foreach (var r in d.Impuestos.Retenidos)
            totales.Add(("    " + FormatoVista.Describir(r, "Ret "), FormatoVista.Importe(r.Importe, d.Moneda)));
        totales.Add(("Total", FormatoVista.Importe(d.Total, d.Moneda)));

        // CFDIs relacionados (sólo si los hay).
        var cfdisRelacionados = (d.CfdiRelacionados ?? Array.Empty<UuidRelacionadoDto>())
            .Select(r => string.IsNullOrWhiteSpace(d.TipoRelacion)
                ? r.Uuid
                : d.TipoRelacion + " — " + r.Uuid)
            .ToList();

        // The final argument, which holds the related-document table for payments, is null here.
        return new ComprobanteVista(
            OrigenVista.VistaPreviaErp,
            secciones,
            FormatoVista.Conceptos(d.Conceptos),
            totales,
            cfdisRelacionados,
            null);
    }

    /// <summary>
    /// La clave de <c>TipoDeComprobante</c> a su descripción,
    /// p. ej. "I" → "I — Ingreso"; uno que no mapee se muestra tal cual.
    /// </summary>
    private static string DescribirTipo(string? clave) => (clave ?? string.Empty).Trim() switch
    {
        "I" => "I — Ingreso",
        "E" => "E — Egreso",
        "T" => "T — Traslado",
        "P" => "P — Pago",
        "" => string.Empty,
        var otro => otro,
    };
}
