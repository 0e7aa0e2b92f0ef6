using System.Globalization;
using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Proyección pura de un <see cref="PagoDto"/> a la vista normalizada de la previa: arma las secciones
/// "Comprobante"/"Emisor"/"Receptor", una sección "Pago recibido" POR cada nodo Pago y la tabla
/// "Documentos relacionados" (<see cref="DocumentoPagoVista"/>) con una fila POR DoctoRelacionado de CADA
/// pago. Pagos no trae conceptos; los totales del bloque se renderizan con el desglose por tasa de
/// <c>pago20:Totales</c> (los que sean distintos de cero). Solo lectura, sin efectos de E/S.
/// </summary>
internal static class VistaDesdePago
{
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>Construye la proyección a partir de un CFDI de Pagos (la forma JSON de ERP).</summary>
    public static ComprobanteVista Construir(PagoDto p)
    {
        // A null payment throws immediately.
        ArgumentNullException.ThrowIfNull(p);

        var secciones = new List<SeccionVista>();

        // Comprobante (un pago es siempre TipoDeComprobante "P" y Moneda "XXX").
        secciones.Add(new SeccionVista("Comprobante", new List<(string, string)>
        {
            ("Serie", p.Serie ?? string.Empty),
            ("Folio", p.FolioExterno),
            ("Folio interno", p.Folio.ToString("N0", CulturaMx)),
            ("Fecha", FormatoVista.Fecha(p.Fecha)),
            ("Tipo de comprobante", "P — Pago"),
            ("Moneda", "XXX"),
            ("Lugar de expedición", p.LugarExpedicion),
        }));

        secciones.Add(FormatoVista.Emisor(p.Emisor));
        // Receptor is always shown with usage "CP01", whatever the payload says.
        secciones.Add(FormatoVista.Receptor(p.Receptor, "CP01"));

        // Una sección "Pago recibido" por cada nodo Pago del documento.
        foreach (var pago in p.Pagos)
        {
            secciones.Add(new SeccionVista("Pago recibido", new List<(string, string)>
            {
                ("Fecha del pago", FormatoVista.Fecha(pago.FechaPago)),
                ("Forma de pago", ClavesSat.FormaPago(pago.FormaDePagoP)),
                ("Moneda del pago", pago.MonedaP),
                ("Tipo de cambio", pago.TipoCambioP.ToString("0.####", CulturaMx)),
                ("Monto", FormatoVista.Importe(pago.Monto, pago.MonedaP)),
                ("Número de operación", pago.NumOperacion ?? string.Empty),
                ("RFC banco ordenante", ClavesSat.Rfc(pago.RfcEmisorCtaOrd)),
                ("Banco ordenante", pago.NombreBancoOrdenante ?? string.Empty),
                ("Cuenta ordenante", pago.CtaOrdenante ?? string.Empty),
                ("RFC banco beneficiario", ClavesSat.Rfc(pago.RfcEmisorCtaBen)),
                ("Cuenta beneficiaria", pago.CtaBeneficiario ?? string.Empty),
            }));
        }

        // Documentos relacionados: una fila por DoctoRelacionado de CADA pago (el documento que se afecta).
        var documentos = p.Pagos
            .SelectMany(pago => pago.DocumentosRelacionados)
            .Select(dr => new DocumentoPagoVista(
                dr.IdDocumento,
                dr.Serie ?? string.Empty,
                dr.Folio ?? string.Empty,
                dr.NumParcialidad.ToString(CultureInfo.InvariantCulture),
                dr.MonedaDR,
                FormatoVista.Numero(dr.ImpSaldoAnt, 2),
                FormatoVista.Numero(dr.ImpPagado, 2),
                FormatoVista.Numero(dr.ImpSaldoInsoluto, 2),
                dr.ObjetoImpDR,
                FormatoVista.Resumir(dr.TrasladosDR, dr.RetencionesDR)))
            .ToList();

        // Totales del Pago: el subtotal y el total del comprobante pago son 0.00, y el "Monto total de los
        // pagos" va en la moneda del primer pago. Del desglose de pago20:Totales se incluyen sólo los
        // distintos de cero, a 2 decimales.
        var totales = new List<(string, string)>
        {
            ("Subtotal", "0.00"), ("Total", "0.00"),
            ("Monto total de los pagos", FormatoVista.Importe(p.Totales.MontoTotalPagos, p.Pagos.Count > 0 ? p.Pagos[0].MonedaP : string.Empty)),
        };
        // This local helper adds only nonzero amounts, formatted to 2 decimals, straight into the
        // same totals list.
        void Agregar(string etiqueta, decimal valor)
        {
            if (valor != 0m)
                totales.Add((etiqueta, FormatoVista.Numero(valor, 2)));
        }

        // The calls run in a fixed order, so breakdown rows always appear in this sequence. Each
        // base row is followed by its tax row.
        Agregar("    IVA 16 % (base)", p.Totales.TotalTrasladosBaseIVA16);
        Agregar("    IVA 16 %", p.Totales.TotalTrasladosImpuestoIVA16);
        Agregar("    IVA 8 % (base)", p.Totales.TotalTrasladosBaseIVA8);
        Agregar("    IVA 8 %", p.Totales.TotalTrasladosImpuestoIVA8);
        Agregar("    IVA 0 % (base)", p.Totales.TotalTrasladosBaseIVA0);
        Agregar("    IVA 0 %", p.Totales.TotalTrasladosImpuestoIVA0);
        Agregar("    IVA Exento (base)", p.Totales.TotalTrasladosBaseIVAExento);
        Agregar("    Ret. IVA", p.Totales.TotalRetencionesIVA);
        Agregar("    Ret. ISR", p.Totales.TotalRetencionesISR);
        Agregar("    Ret. IEPS", p.Totales.TotalRetencionesIEPS);

        // A payment document has no concepts and no related-UUID list, so both are passed as
        // empty. The related documents travel in the last argument instead.
        return new ComprobanteVista(
            OrigenVista.VistaPreviaErp,
            secciones,
            Array.Empty<ConceptoVista>(),
            totales,
            Array.Empty<string>(),
            documentos);
    }
}
