/*
 * Projects an invoice DTO into the preview's ComprobanteVista, following the same path as the
 * document projection but with invoice-specific fields. Construir builds the "Comprobante" section
 * with a Sí/No "Es anticipo" row, and shows the tipo de comprobante as the raw key. It appends the
 * emitter and receiver sections, and adds "Información global" only when that node is present. It
 * then builds the totals, putting an optional discount line before the tax breakdown. Related
 * CFDIs are prefixed with the relation type when one is given.
 */
using System.Globalization;
using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Proyección pura de un <see cref="FacturaDto"/> a la vista normalizada de la previa: arma las secciones
/// "Comprobante"/"Emisor"/"Receptor"/"Información global" con línea etiqueta/valor y añade "Folio interno",
/// "Es anticipo", "Descuento" y el desglose de impuestos. Solo lectura, sin efectos de E/S.
/// </summary>
internal static class VistaDesdeFactura
{
    /// <summary>
    /// es-MX culture for the folio, where "N0" turns 1234 into "1,234", and for the exchange rate
    /// formatted with "0.####".
    /// </summary>
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Construye la proyección a partir de una factura (la forma JSON de ERP).</summary>
    public static ComprobanteVista Construir(FacturaDto f)
    {
        ArgumentNullException.ThrowIfNull(f);

        var secciones = new List<SeccionVista>();

        // Comprobante.
        secciones.Add(new SeccionVista("Comprobante", new List<(string, string)>
        {
            ("Serie", f.Serie ?? string.Empty),
            ("Folio", f.FolioExterno),
            ("Folio interno", f.Folio.ToString("N0", CulturaMx)),
            ("Fecha", FormatoVista.Fecha(f.Fecha)),
            ("Tipo de comprobante", f.TipoDeComprobante),
            ("Método de pago", ClavesSat.MetodoPago(f.MetodoPago)),
            ("Forma de pago", ClavesSat.FormaPago(f.FormaPago)),
            ("Condiciones de pago", f.CondicionesDePago ?? string.Empty),
            ("Moneda", f.Moneda),
            ("Tipo de cambio", f.TipoCambio?.ToString("0.####", CulturaMx) ?? string.Empty),
            ("Lugar de expedición", f.LugarExpedicion),
            ("Exportación", f.Exportacion),
            ("Es anticipo", f.EsAnticipo ? "Sí" : "No"),
        }));

        secciones.Add(FormatoVista.Emisor(f.Emisor));
        secciones.Add(FormatoVista.Receptor(f.Receptor, f.UsoCFDI));

        // The property pattern binds ig only when InformacionGlobal is not null, so invoices
        // without that node get no section. The year is written with invariant culture.
        if (f.InformacionGlobal is { } ig)
        {
            secciones.Add(new SeccionVista("Información global", new List<(string, string)>
            {
                ("Periodicidad", ig.Periodicidad),
                ("Meses", ig.Meses),
                ("Año", ig.Año.ToString(CultureInfo.InvariantCulture)),
            }));
        }

        // Totales (con Descuento si es distinto de cero).
        var totales = new List<(string, string)>
        {
            ("Subtotal", FormatoVista.Importe(f.SubTotal, f.Moneda)),
        };
        // A zero discount adds no row, so the list goes directly from Subtotal to the tax lines.
        if (f.Descuento != 0m)
            totales.Add(("Descuento", FormatoVista.Importe(f.Descuento, f.Moneda)));
        // As in the document projection, the header appears if its total is nonzero or any
        // per-rate line exists, even when that total is zero.
        if (f.Impuestos.TotalImpuestosTrasladados != 0m || f.Impuestos.Trasladados.Count > 0)
            totales.Add(("Impuestos trasladados", FormatoVista.Importe(f.Impuestos.TotalImpuestosTrasladados, f.Moneda)));
        foreach (var t in f.Impuestos.Trasladados)
            totales.Add(("    " + FormatoVista.Describir(t, string.Empty), FormatoVista.Importe(t.Importe, f.Moneda)));
        if (f.Impuestos.TotalImpuestosRetenidos != 0m || f.Impuestos.Retenidos.Count > 0)
            totales.Add(("Impuestos retenidos", FormatoVista.Importe(f.Impuestos.TotalImpuestosRetenidos, f.Moneda)));
        foreach (var r in f.Impuestos.Retenidos)
            totales.Add(("    " + FormatoVista.Describir(r, "Ret "), FormatoVista.Importe(r.Importe, f.Moneda)));
        // Total is appended last, after every tax and retention line.
        totales.Add(("Total", FormatoVista.Importe(f.Total, f.Moneda)));

        // CFDIs relacionados (sólo si los hay).
        var cfdisRelacionados = (f.CfdiRelacionados ?? Array.Empty<UuidRelacionadoDto>())
            .Select(r => string.IsNullOrWhiteSpace(f.TipoRelacion)
                ? r.Uuid
                : f.TipoRelacion + " — " + r.Uuid)
            .ToList();

        // The last argument, the payment-document table, is null for an invoice.
        return new ComprobanteVista(
            OrigenVista.VistaPreviaErp,
            secciones,
            FormatoVista.Conceptos(f.Conceptos),
            totales,
            cfdisRelacionados,
            null);
    }
}
