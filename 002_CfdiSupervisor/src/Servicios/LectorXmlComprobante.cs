/*
 * Turns a CFDI comprobante XML string into a ComprobanteVista with labeled sections, concept rows,
 * totals, related UUIDs and paid documents. Leer is the entry point. It parses once, finds the
 * Emisor, Receptor, Impuestos, InformacionGlobal, CfdiRelacionados, timbre and Pagos elements, and
 * hands them to the private readers. Every attribute is read through At, so a missing element or
 * attribute shows up as an empty value rather than an exception. Amounts are parsed with the
 * invariant culture and printed with es-MX grouping through Numero and Importe, and dates are
 * reformatted through FechaLarga.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Traduce el XML de un comprobante a la vista amigable: datos de la cabecera, emisor y
/// receptor, los complementos (pago, información global, TFD) en palabras llanas y los
/// conceptos. Es un lector explícito, no <c>XmlSerializer</c>.
///
/// <para>
/// Los códigos del SAT se pintan con su significado vía <see cref="ClavesSat"/>, y las
/// fechas en español largo ("02 May 2026 20:15"), sin tocarlas en el XML mismo.
/// </para>
/// </summary>
internal static class LectorXmlComprobante
{
    /// <summary>
    /// Element lookups match both namespace and local name. If the root is in a different
    /// namespace, every lookup returns null and the sections come out with empty values.
    /// </summary>
    private static readonly XNamespace NsCfdi = "http://www.sat.gob.mx/cfd/4";
    private static readonly XNamespace NsTfd = "http://www.sat.gob.mx/TimbreFiscalDigital";
    private static readonly XNamespace NsPago20 = "http://www.sat.gob.mx/Pagos20";
    /// <summary>
    /// Used only to format output. Input is always parsed with the invariant culture, so "1234.5"
    /// is shown as "1,234.50".
    /// </summary>
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");
    /// <summary>
    /// FechaLarga indexes this array by Month - 1, so it must keep exactly twelve entries in
    /// calendar order. The abbreviations are fixed rather than taken from the culture's month
    /// names.
    /// </summary>
    private static readonly string[] Meses =
        { "Ene", "Feb", "Mar", "Abr", "May", "Jun", "Jul", "Ago", "Sep", "Oct", "Nov", "Dic" };

    /// <summary>
    /// Returns null for null or blank input, for XML that fails to parse, and when there is no root
    /// element. Otherwise it always returns a view, even if most fields are empty.
    /// </summary>
    public static ComprobanteVista? Leer(string? xml)
    {
        if (string.IsNullOrWhiteSpace(xml)) return null;

        XElement? raiz;
        try
        {
            // Only XmlException is caught here, so any other exception from parsing reaches the
            // caller.
            raiz = XDocument.Parse(xml).Root;
        }
        catch (XmlException)
        {
            return null;
        }
        if (raiz is null) return null;

        var emisor = raiz.Element(NsCfdi + "Emisor");
        var receptor = raiz.Element(NsCfdi + "Receptor");
        var impuestos = raiz.Element(NsCfdi + "Impuestos");
        var global = raiz.Element(NsCfdi + "InformacionGlobal");
        var relacionados = raiz.Element(NsCfdi + "CfdiRelacionados");
        // Descendants searches at any depth under Complemento. If there are several timbres or
        // Pagos elements, only the first one is used.
        var tfd = raiz.Element(NsCfdi + "Complemento")?.Descendants(NsTfd + "TimbreFiscalDigital").FirstOrDefault();
        var pagos = raiz.Element(NsCfdi + "Complemento")?.Descendants(NsPago20 + "Pagos").FirstOrDefault();

        // These three sections are built even when Emisor or Receptor is absent, because At turns
        // a null element into empty values under the same labels.
        var secciones = new List<SeccionVista>
        {
            new("Comprobante", new List<(string, string)>
            {
                ("Serie", At(raiz, "Serie")),
                ("Folio", At(raiz, "Folio")),
                ("Fecha", FechaLarga(At(raiz, "Fecha"))),
                ("Tipo de comprobante", DescribirTipo(At(raiz, "TipoDeComprobante"))),
                ("Método de pago", ClavesSat.MetodoPago(At(raiz, "MetodoPago"))),
                ("Forma de pago", ClavesSat.FormaPago(At(raiz, "FormaPago"))),
                ("Condiciones de pago", At(raiz, "CondicionesDePago")),
                ("Moneda", At(raiz, "Moneda")),
                ("Tipo de cambio", At(raiz, "TipoCambio")),
                ("Lugar de expedición", At(raiz, "LugarExpedicion")),
                ("Exportación", At(raiz, "Exportacion")),
                ("Confirmación", At(raiz, "Confirmacion")),
                ("Versión", At(raiz, "Version")),
            }),
            new("Emisor", new List<(string, string)>
            {
                ("RFC", ClavesSat.Rfc(At(emisor, "Rfc"))),
                ("Nombre", At(emisor, "Nombre")),
                ("Régimen fiscal", ClavesSat.RegimenFiscal(At(emisor, "RegimenFiscal"))),
            }),
            new("Receptor", new List<(string, string)>
            {
                ("RFC", ClavesSat.Rfc(At(receptor, "Rfc"))),
                ("Nombre", At(receptor, "Nombre")),
                ("Domicilio fiscal (CP)", At(receptor, "DomicilioFiscalReceptor")),
                ("Régimen fiscal", ClavesSat.RegimenFiscal(At(receptor, "RegimenFiscalReceptor"))),
                ("Uso del CFDI", ClavesSat.UsoCfdi(At(receptor, "UsoCFDI"))),
                ("Residencia fiscal", At(receptor, "ResidenciaFiscal")),
                ("Registro tributario", At(receptor, "NumRegIdTrib")),
            }),
        };

        // Adds one "Pago recibido" section per Pago in document order, after Receptor and before
        // the información global and timbre sections.
        foreach (var pago in pagos?.Elements(NsPago20 + "Pago") ?? Enumerable.Empty<XElement>())
            secciones.Add(SeccionPago(pago));

        if (global is not null)
            secciones.Add(new SeccionVista("Información global", new List<(string, string)>
            {
                ("Periodicidad", At(global, "Periodicidad")),
                ("Meses", At(global, "Meses")),
                ("Año", At(global, "Año")),
            }));

        if (tfd is not null)
            secciones.Add(new SeccionVista("Timbre fiscal digital", new List<(string, string)>
            {
                ("UUID", At(tfd, "UUID")),
                ("Fecha de timbrado", FechaLarga(At(tfd, "FechaTimbrado"))),
                ("RFC del PAC", At(tfd, "RfcProvCertif")),
                ("No. certificado SAT", At(tfd, "NoCertificadoSAT")),
                ("Versión TFD", At(tfd, "Version")),
            }));

        // Only direct Concepto children of cfdi:Conceptos are read, and each one becomes a single
        // row through LeerConcepto.
        var conceptos = (raiz.Element(NsCfdi + "Conceptos")?.Elements(NsCfdi + "Concepto")
                ?? Enumerable.Empty<XElement>())
            .Select(LeerConcepto)
            .ToList();

        // The origin is set to XmlTimbrado whether or not a timbre element was found.
        return new ComprobanteVista(
            OrigenVista.XmlTimbrado,
            secciones,
            conceptos,
            LeerTotales(raiz, impuestos, pagos),
            LeerRelacionados(relacionados),
            LeerDocumentosPago(pagos));
    }

    /// <summary>
    /// The payment currency is read once and used twice: as its own row and as the suffix on the
    /// formatted Monto.
    /// </summary>
    private static SeccionVista SeccionPago(XElement pago)
    {
        var moneda = At(pago, "MonedaP");
        return new SeccionVista("Pago recibido", new List<(string, string)>
        {
            ("Fecha del pago", FechaLarga(At(pago, "FechaPago"))),
            ("Forma de pago", ClavesSat.FormaPago(At(pago, "FormaDePagoP"))),
            ("Moneda del pago", moneda),
            ("Tipo de cambio", At(pago, "TipoCambioP")),
            ("Monto", Importe(At(pago, "Monto"), moneda)),
            ("Número de operación", At(pago, "NumOperacion")),
            ("RFC banco ordenante", ClavesSat.Rfc(At(pago, "RfcEmisorCtaOrd"))),
            ("Banco ordenante", At(pago, "NomBancoOrdExt")),
            ("Cuenta ordenante", At(pago, "CtaOrdenante")),
            ("RFC banco beneficiario", ClavesSat.Rfc(At(pago, "RfcEmisorCtaBen"))),
            ("Cuenta beneficiaria", At(pago, "CtaBeneficiario")),
        });
    }

    /// <summary>
    /// Flattens the DoctoRelacionado elements of every Pago into one list, so the output does not
    /// record which payment each document belongs to. Amounts go through Numero without a currency;
    /// MonedaDR is passed as a separate field.
    /// </summary>
    private static IReadOnlyList<DocumentoPagoVista> LeerDocumentosPago(XElement? pagos)
    {
        if (pagos is null) return Array.Empty<DocumentoPagoVista>();

        return pagos
            .Elements(NsPago20 + "Pago")
            .SelectMany(p => p.Elements(NsPago20 + "DoctoRelacionado"))
            .Select(dr =>
            {
                var moneda = At(dr, "MonedaDR");
                return new DocumentoPagoVista(
                    At(dr, "IdDocumento"),
                    At(dr, "Serie"),
                    At(dr, "Folio"),
                    At(dr, "NumParcialidad"),
                    moneda,
                    Numero(At(dr, "ImpSaldoAnt")),
                    Numero(At(dr, "ImpPagado")),
                    Numero(At(dr, "ImpSaldoInsoluto")),
                    At(dr, "ObjetoImpDR"),
                    ResumirImpuestosDr(dr));
            })
            .ToList();
    }

    /// <summary>
    /// Los impuestos de un documento relacionado del complemento de pago vienen anidados
    /// bajo su propio <c>ImpuestosDR</c>, no bajo el <c>Impuestos</c> del comprobante.
    /// </summary>
    private static string ResumirImpuestosDr(XElement dr)
    {
        // Without ImpuestosDR the summary is empty, and the empty string is shown for that
        // document.
        var impuestosDr = dr.Element(NsPago20 + "ImpuestosDR");
        if (impuestosDr is null) return string.Empty;

        var partes = new List<string>();
        foreach (var t in impuestosDr.Element(NsPago20 + "TrasladosDR")?.Elements(NsPago20 + "TrasladoDR")
                          ?? Enumerable.Empty<XElement>())
            partes.Add(DescribirImpuesto(t, string.Empty, "DR"));
        foreach (var r in impuestosDr.Element(NsPago20 + "RetencionesDR")?.Elements(NsPago20 + "RetencionDR")
                          ?? Enumerable.Empty<XElement>())
            partes.Add(DescribirImpuesto(r, "Ret ", "DR"));
        // Non-blank parts are joined with a middle dot, traslados first and then retenciones, for
        // example "IVA 16% 0.94 · Ret ISR 10% 0.59".
        return string.Join(" · ", partes.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// Cantidad is shown with three decimals ("1.5" becomes "1.500") and the money fields with two.
    /// </summary>
    private static ConceptoVista LeerConcepto(XElement c) => new(
        At(c, "ClaveProdServ"),
        At(c, "NoIdentificacion"),
        Numero(At(c, "Cantidad"), 3),
        At(c, "ClaveUnidad"),
        At(c, "Unidad"),
        At(c, "Descripcion"),
        Numero(At(c, "ValorUnitario")),
        Numero(At(c, "Descuento")),
        Numero(At(c, "Importe")),
        At(c, "ObjetoImp"),
        ResumirImpuestosConcepto(c));

    private static string ResumirImpuestosConcepto(XElement concepto)
    {
        var impuestos = concepto.Element(NsCfdi + "Impuestos");
        if (impuestos is null) return string.Empty;

        var partes = new List<string>();
        foreach (var t in impuestos.Element(NsCfdi + "Traslados")?.Elements(NsCfdi + "Traslado")
                          ?? Enumerable.Empty<XElement>())
            partes.Add(DescribirImpuesto(t, string.Empty));
        foreach (var r in impuestos.Element(NsCfdi + "Retenciones")?.Elements(NsCfdi + "Retencion")
                          ?? Enumerable.Empty<XElement>())
            partes.Add(DescribirImpuesto(r, "Ret "));
        return string.Join(" · ", partes.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// <c>IVA 16% 0.94</c>, o <c>IEPS Exento</c> si el factor es exento.
    /// <paramref name="sufijo"/> atiende el atributo con sufijo «DR» de los
    /// documentos relacionados del complemento de pago.
    /// </summary>
    private static string DescribirImpuesto(XElement e, string prefijo, string sufijo = "")
    {
        // The suffix is appended to each attribute name. With "DR", the method reads ImpuestoDR,
        // TipoFactorDR, ImporteDR and TasaOCuotaDR instead of the comprobante-level names.
        var nombre = NombreImpuesto(At(e, "Impuesto" + sufijo));
        var factor = At(e, "TipoFactor" + sufijo);
        var importe = Numero(At(e, "Importe" + sufijo));

        // The exento comparison ignores case, and the result contains neither the rate nor the
        // amount.
        if (string.Equals(factor, "Exento", StringComparison.OrdinalIgnoreCase))
            return prefijo + nombre + " Exento";

        var tasa = At(e, "TasaOCuota" + sufijo);
        // The rate is a fraction and is multiplied by 100: "0.160000" becomes "16%" and "0.265000"
        // becomes "26.5%". A value that fails to parse is shown as it stands, with no percent
        // sign.
        var porcentaje = decimal.TryParse(tasa, NumberStyles.Any, CultureInfo.InvariantCulture, out var n)
            ? (n * 100m).ToString("0.##", CulturaMx) + "%"
            : tasa;
        // Trim removes the leading or trailing space left when the name or the amount is empty.
        return $"{prefijo}{nombre} {porcentaje} {importe}".Trim();
    }

    /// <summary>
    /// Three tax codes get names. An empty code stays empty, and any other code is shown as it
    /// stands.
    /// </summary>
    private static string NombreImpuesto(string clave) => clave switch
    {
        "001" => "ISR",
        "002" => "IVA",
        "003" => "IEPS",
        "" => string.Empty,
        _ => clave,
    };

    /// <summary>
    /// Builds the rows in this order: Subtotal, optional Descuento, optional tax totals, indented
    /// per-tax lines, Total, then the payment complement totals when they are present.
    /// </summary>
    private static IReadOnlyList<(string Etiqueta, string Valor)> LeerTotales(
        XElement raiz, XElement? impuestos, XElement? pagos)
    {
        var moneda = At(raiz, "Moneda");
        var lista = new List<(string, string)>
        {
            ("Subtotal", Importe(At(raiz, "SubTotal"), moneda)),
        };

        var descuento = At(raiz, "Descuento");
        if (!string.IsNullOrWhiteSpace(descuento))
            lista.Add(("Descuento", Importe(descuento, moneda)));

        if (impuestos is not null)
        {
            var trasladados = At(impuestos, "TotalImpuestosTrasladados");
            if (!string.IsNullOrWhiteSpace(trasladados))
                lista.Add(("Impuestos trasladados", Importe(trasladados, moneda)));
            var retenidos = At(impuestos, "TotalImpuestosRetenidos");
            if (!string.IsNullOrWhiteSpace(retenidos))
                lista.Add(("Impuestos retenidos", Importe(retenidos, moneda)));

            // The per-tax label from DescribirImpuesto already includes the amount. The value
            // column repeats that amount with the currency attached.
            foreach (var t in impuestos.Element(NsCfdi + "Traslados")?.Elements(NsCfdi + "Traslado")
                              ?? Enumerable.Empty<XElement>())
                lista.Add(("    " + DescribirImpuesto(t, string.Empty), Importe(At(t, "Importe"), moneda)));
            foreach (var r in impuestos.Element(NsCfdi + "Retenciones")?.Elements(NsCfdi + "Retencion")
                              ?? Enumerable.Empty<XElement>())
                lista.Add(("    " + DescribirImpuesto(r, "Ret "), Importe(At(r, "Importe"), moneda)));
        }

        lista.Add(("Total", Importe(At(raiz, "Total"), moneda)));

        // Agregar writes into the enclosing lista and skips blank attributes. Payment totals are
        // formatted with Numero, so they have no currency suffix, unlike the comprobante totals
        // above.
        var totalesPago = pagos?.Element(NsPago20 + "Totales");
        void Agregar(string etiqueta, string atributo)
        {
            var crudo = At(totalesPago, atributo);
            if (!string.IsNullOrWhiteSpace(crudo))
                lista.Add((etiqueta, Numero(crudo)));
        }
        // At already tolerates a null element, but this check skips every payment total row when
        // there is no Totales element.
        if (totalesPago is not null)
        {
            Agregar("Monto total de los pagos", "MontoTotalPagos");
            Agregar("    IVA 16 % (base)", "TotalTrasladosBaseIVA16");
            Agregar("    IVA 16 %", "TotalTrasladosImpuestoIVA16");
            Agregar("    IVA 8 % (base)", "TotalTrasladosBaseIVA8");
            Agregar("    IVA 8 %", "TotalTrasladosImpuestoIVA8");
            Agregar("    IVA 0 % (base)", "TotalTrasladosBaseIVA0");
            Agregar("    IVA 0 %", "TotalTrasladosImpuestoIVA0");
            Agregar("    IVA Exento (base)", "TotalTrasladosBaseIVAExento");
            Agregar("    Ret. IVA", "TotalRetencionesIVA");
            Agregar("    Ret. ISR", "TotalRetencionesISR");
            Agregar("    Ret. IEPS", "TotalRetencionesIEPS");
        }

        return lista;
    }

    /// <summary>
    /// The parent's TipoRelacion is prefixed to each related UUID with a dash. If the type is
    /// blank, only the UUID is returned.
    /// </summary>
    private static IReadOnlyList<string> LeerRelacionados(XElement? relacionados)
    {
        if (relacionados is null) return Array.Empty<string>();
        var tipo = At(relacionados, "TipoRelacion");
        return relacionados.Elements(NsCfdi + "CfdiRelacionado")
            .Select(r => string.IsNullOrWhiteSpace(tipo)
                ? At(r, "UUID")
                : tipo + " — " + At(r, "UUID"))
            .ToList();
    }

    /// <summary>
    /// Attribute names are unqualified. The value is trimmed, and a missing element or attribute
    /// yields the empty string, never null.
    /// </summary>
    private static string At(XElement? e, string nombre) =>
        e?.Attribute(nombre)?.Value.Trim() ?? string.Empty;

    /// <summary>Número con separador de miles y <paramref name="decimales"/> exactos.</summary>
    private static string Numero(string? crudo, int decimales = 2)
    {
        // Blank input gives the empty string. Text that does not parse as a decimal is returned
        // unchanged, so bad data stays visible rather than being dropped.
        if (string.IsNullOrWhiteSpace(crudo)) return string.Empty;
        if (!decimal.TryParse(crudo, NumberStyles.Any, CultureInfo.InvariantCulture, out var n))
            return crudo;
        // The "N" format adds group separators and exactly the requested number of decimals, for
        // example "12500" with 2 becomes "12,500.00".
        return n.ToString("N" + decimales, CulturaMx);
    }

    /// <summary>Importe con su moneda: <c>12,500.00 MXN</c>.</summary>
    private static string Importe(string? crudo, string? moneda)
    {
        // When the amount is blank, the whole result is empty, so a currency code is never shown
        // on its own.
        var n = Numero(crudo);
        if (string.IsNullOrWhiteSpace(n)) return string.Empty;
        return string.IsNullOrWhiteSpace(moneda) ? n : n + " " + moneda;
    }

    /// <summary>Fecha ISO del XML en español largo: <c>02 May 2026 20:15</c>.</summary>
    internal static string FechaLarga(string? iso)
    {
        // Blank input gives empty, and a date that fails to parse is returned as it stands.
        // Seconds are dropped. If the text carries a UTC offset, DateTime.TryParse converts the
        // value to local time before formatting.
        if (string.IsNullOrWhiteSpace(iso)) return string.Empty;
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha))
            return iso;
        return $"{fecha.Day:00} {Meses[fecha.Month - 1]} {fecha.Year:0000} {fecha.Hour:00}:{fecha.Minute:00}";
    }

    /// <summary>
    /// Only the SAT type codes listed here get a description; any other code is returned as it
    /// stands. The only caller passes At's result, which is never null.
    /// </summary>
    private static string DescribirTipo(string? clave) => clave switch
    {
        "I" => "I — Ingreso",
        "E" => "E — Egreso",
        "T" => "T — Traslado",
        "P" => "P — Pago",
        "N" => "N — Nómina",
        "" => string.Empty,
        _ => clave!,
    };
}
