/*
 * Builds a payment-receipt XmlDocument of type P containing a Pagos 2.0 complement. Construir
 * writes fixed root values, the issuer and receiver, one hard-coded concept, and then the
 * complement. The complement holds a Totales node followed by one Pago per PagoIndividualDto, each
 * with its related documents and optional tax breakdown. Transfer and retention nodes come from
 * one pair of helpers, where a boolean chooses the element name and which attributes to write.
 * Exento tax factors skip the amount attribute.
 */
using System.Xml;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Builders;

/// <summary>
/// Construye el XML de un Complemento de Pagos 2.0 (Pago 2.0).
/// El comprobante es de tipo <c>P</c> con un concepto fijo
/// de pago (ClaveProdServ 84111506, total 0).
/// </summary>
public sealed class ConstructorXmlPago : XmlBuilderBase, IConstructorXmlPago
{
    private const string NsPago20 = "http://www.sat.gob.mx/Pagos20";
    private const string UrlXsdPago20 = "http://www.sat.gob.mx/sitio_internet/cfd/Pagos/Pagos20.xsd";

    /// <summary>
    /// Throws ArgumentNullException for a null pago. The pago20 namespace is added to the root
    /// before any attribute is set, ahead of the complement built at the end.
    /// </summary>
    public XmlDocument Construir(PagoDto pago)
    {
        ArgumentNullException.ThrowIfNull(pago);

        var (documento, raiz) = CrearDocumentoBase();

        AgregarNamespaceComplemento(raiz, "pago20", NsPago20, UrlXsdPago20);

        SetOpcional(raiz, "Serie", pago.Serie);
        SetRequerido(raiz, "Folio", pago.FolioExterno);
        SetRequerido(raiz, "Fecha", FormatosSat.Fecha(pago.Fecha));
        // The amount, currency, voucher type and export values are fixed rather than read from the
        // DTO. No FormaPago or MetodoPago attribute is written.
        SetRequerido(raiz, "SubTotal", "0");
        SetRequerido(raiz, "Moneda", "XXX");
        SetRequerido(raiz, "Total", "0");
        SetRequerido(raiz, "TipoDeComprobante", "P");
        SetRequerido(raiz, "Exportacion", "01");
        SetRequerido(raiz, "LugarExpedicion", pago.LugarExpedicion);

        EscribirEmisor(raiz, pago.Emisor);
        // The receiver's UsoCFDI is always passed as CP01 for this voucher type.
        EscribirReceptor(raiz, pago.Receptor, "CP01");

        // The concept must be appended before the complement, because child order follows call
        // order.
        EscribirConceptoFijoPago(raiz);
        EscribirComplementoPagos20(raiz, pago);

        return documento;
    }

    /// <summary>
    /// Writes a single Conceptos node with one Concept whose values are all constants, including
    /// zero ValorUnitario and Importe.
    /// </summary>
    private static void EscribirConceptoFijoPago(XmlElement raiz)
    {
        var doc = raiz.OwnerDocument!;
        var conceptos = CrearElemento(doc, "Conceptos");
        var concepto = CrearElemento(doc, "Concepto");
        SetRequerido(concepto, "ClaveProdServ", "84111506");
        SetRequerido(concepto, "Cantidad", "1");
        SetRequerido(concepto, "ClaveUnidad", "ACT");
        SetRequerido(concepto, "Descripcion", "Pago");
        SetRequerido(concepto, "ValorUnitario", "0");
        SetRequerido(concepto, "Importe", "0");
        SetRequerido(concepto, "ObjetoImp", "01");
        conceptos.AppendChild(concepto);
        raiz.AppendChild(conceptos);
    }

    private static void EscribirComplementoPagos20(XmlElement raiz, PagoDto pago)
    {
        var doc = raiz.OwnerDocument!;
        var complemento = CrearElemento(doc, "Complemento");
        // The Pagos element and its Version attribute are created directly with the DOM rather
        // than through the base-class setters.
        var pagos = doc.CreateElement("pago20", "Pagos", NsPago20);
        pagos.SetAttribute("Version", "2.0");

        // Totales is appended first, so it comes before every Pago element.
        EscribirTotales(pagos, pago.Totales);

        foreach (var p in pago.Pagos)
        {
            pagos.AppendChild(CrearPagoIndividual(doc, p));
        }

        complemento.AppendChild(pagos);
        raiz.AppendChild(complemento);
    }

    /// <summary>
    /// Each group is written only when its base or amount is greater than zero. For example, base
    /// IVA16 1000 with tax 160 writes both attributes, while base 0 writes neither, even if the tax
    /// amount is nonzero.
    /// </summary>
    private static void EscribirTotales(XmlElement pagos, TotalesPagosDto t)
    {
        var totales = pagos.OwnerDocument!.CreateElement("pago20", "Totales", NsPago20);
        totales.SetAttribute("MontoTotalPagos", FormatosSat.Monto(t.MontoTotalPagos));

        if (t.TotalTrasladosBaseIVA0 > 0m)
        {
            totales.SetAttribute("TotalTrasladosBaseIVA0", FormatosSat.Monto(t.TotalTrasladosBaseIVA0));
            totales.SetAttribute("TotalTrasladosImpuestoIVA0", FormatosSat.Monto(t.TotalTrasladosImpuestoIVA0));
        }

        if (t.TotalTrasladosBaseIVA8 > 0m)
        {
            totales.SetAttribute("TotalTrasladosBaseIVA8", FormatosSat.Monto(t.TotalTrasladosBaseIVA8));
            totales.SetAttribute("TotalTrasladosImpuestoIVA8", FormatosSat.Monto(t.TotalTrasladosImpuestoIVA8));
        }

        if (t.TotalTrasladosBaseIVA16 > 0m)
        {
            totales.SetAttribute("TotalTrasladosBaseIVA16", FormatosSat.Monto(t.TotalTrasladosBaseIVA16));
            totales.SetAttribute("TotalTrasladosImpuestoIVA16", FormatosSat.Monto(t.TotalTrasladosImpuestoIVA16));
        }

        // The exempt group has a base attribute only and no matching tax attribute.
        if (t.TotalTrasladosBaseIVAExento > 0m)
        {
            totales.SetAttribute("TotalTrasladosBaseIVAExento", FormatosSat.Monto(t.TotalTrasladosBaseIVAExento));
        }

        // Each retention total is independent, so any combination of IVA, ISR and IEPS may appear.
        if (t.TotalRetencionesIVA > 0m)
        {
            totales.SetAttribute("TotalRetencionesIVA", FormatosSat.Monto(t.TotalRetencionesIVA));
        }

        if (t.TotalRetencionesISR > 0m)
        {
            totales.SetAttribute("TotalRetencionesISR", FormatosSat.Monto(t.TotalRetencionesISR));
        }

        if (t.TotalRetencionesIEPS > 0m)
        {
            totales.SetAttribute("TotalRetencionesIEPS", FormatosSat.Monto(t.TotalRetencionesIEPS));
        }

        pagos.AppendChild(totales);
    }

    /// <summary>
    /// Monto is set directly with SetAttribute, and the rest go through the base setters. Several
    /// DTO property names differ from the attribute names, for example NombreBancoOrdenante becomes
    /// NomBancoOrdExt and TipoCadenaPago becomes TipoCadPago.
    /// </summary>
    private static XmlElement CrearPagoIndividual(XmlDocument doc, PagoIndividualDto pago)
    {
        var pagoEl = doc.CreateElement("pago20", "Pago", NsPago20);
        pagoEl.SetAttribute("Monto", FormatosSat.Monto(pago.Monto));
        SetOpcional(pagoEl, "NumOperacion", pago.NumOperacion);
        SetOpcional(pagoEl, "RfcEmisorCtaOrd", pago.RfcEmisorCtaOrd);
        SetOpcional(pagoEl, "NomBancoOrdExt", pago.NombreBancoOrdenante);
        SetOpcional(pagoEl, "CtaOrdenante", pago.CtaOrdenante);
        SetOpcional(pagoEl, "RfcEmisorCtaBen", pago.RfcEmisorCtaBen);
        SetOpcional(pagoEl, "CtaBeneficiario", pago.CtaBeneficiario);
        SetRequerido(pagoEl, "FormaDePagoP", pago.FormaDePagoP);
        SetRequerido(pagoEl, "MonedaP", pago.MonedaP);
        SetRequerido(pagoEl, "TipoCambioP", FormatosSat.TipoCambio(pago.TipoCambioP));
        SetRequerido(pagoEl, "FechaPago", FormatosSat.Fecha(pago.FechaPago));
        SetOpcional(pagoEl, "TipoCadPago", pago.TipoCadenaPago);
        SetOpcional(pagoEl, "CertPago", pago.CertificadoPago);
        SetOpcional(pagoEl, "CadPago", pago.CadenaPago);
        SetOpcional(pagoEl, "SelloPago", pago.SelloPago);

        // One DoctoRelacionado is written per related document, in list order, and each goes
        // before ImpuestosP.
        foreach (var dr in pago.DocumentosRelacionados)
        {
            pagoEl.AppendChild(CrearDoctoRelacionado(doc, dr));
        }

        // ImpuestosP is skipped when it is null or when both of its lists are empty. A non-null
        // ImpuestosP with two empty lists therefore writes no element.
        if (pago.ImpuestosP is { } ip
            && (ip.TrasladosP.Count > 0 || ip.RetencionesP.Count > 0))
        {
            pagoEl.AppendChild(CrearImpuestosP(doc, ip));
        }

        return pagoEl;
    }

    private static XmlElement CrearDoctoRelacionado(XmlDocument doc, DocumentoRelacionadoDto dr)
    {
        var el = doc.CreateElement("pago20", "DoctoRelacionado", NsPago20);
        SetRequerido(el, "IdDocumento", dr.IdDocumento);
        SetOpcional(el, "Serie", dr.Serie);
        SetOpcional(el, "Folio", dr.Folio);
        SetRequerido(el, "MonedaDR", dr.MonedaDR);
        SetRequerido(el, "NumParcialidad", dr.NumParcialidad.ToString(System.Globalization.CultureInfo.InvariantCulture));
        SetRequerido(el, "ImpSaldoAnt", FormatosSat.Monto(dr.ImpSaldoAnt));
        SetRequerido(el, "ImpPagado", FormatosSat.Monto(dr.ImpPagado));
        SetRequerido(el, "ImpSaldoInsoluto", FormatosSat.Monto(dr.ImpSaldoInsoluto));
        SetRequerido(el, "ObjetoImpDR", dr.ObjetoImpDR);

        // Example: 1 becomes "1", and 0.052300 becomes "0.0523". The format allows up to ten
        // decimals and drops trailing zeros.
        if (dr.EquivalenciaDR is { } equiv)
        {
            var equivStr = equiv == 1m ? "1" : equiv.ToString("0.##########", System.Globalization.CultureInfo.InvariantCulture);
            SetRequerido(el, "EquivalenciaDR", equivStr);
        }

        // ImpuestosDR appears only when at least one list is non-empty, and inside it retentions
        // come before transfers. CrearImpuestosP uses the same order.
        if (dr.TrasladosDR.Count > 0 || dr.RetencionesDR.Count > 0)
        {
            var imp = doc.CreateElement("pago20", "ImpuestosDR", NsPago20);

            if (dr.RetencionesDR.Count > 0)
            {
                var ret = doc.CreateElement("pago20", "RetencionesDR", NsPago20);
                foreach (var r in dr.RetencionesDR)
                {
                    ret.AppendChild(CrearImpuestoDR(doc, r, trasladado: false));
                }
                imp.AppendChild(ret);
            }

            if (dr.TrasladosDR.Count > 0)
            {
                var tra = doc.CreateElement("pago20", "TrasladosDR", NsPago20);
                foreach (var t in dr.TrasladosDR)
                {
                    tra.AppendChild(CrearImpuestoDR(doc, t, trasladado: true));
                }
                imp.AppendChild(tra);
            }

            el.AppendChild(imp);
        }

        return el;
    }

    /// <summary>
    /// Transfers and retentions get the same attributes at the document level, and only the element
    /// name differs. Base and amount go through FormatosSat.Decimal with argument 0, not Monto.
    /// </summary>
    private static XmlElement CrearImpuestoDR(XmlDocument doc, ImpuestoDto imp, bool trasladado)
    {
        var el = doc.CreateElement("pago20", trasladado ? "TrasladoDR" : "RetencionDR", NsPago20);
        SetRequerido(el, "BaseDR", FormatosSat.Decimal(imp.Base, 0));
        SetRequerido(el, "ImpuestoDR", imp.Clave);
        SetRequerido(el, "TipoFactorDR", imp.TipoFactor);
        // The rate is written only when TasaOCuota has a value. ImporteDR is left out for the
        // Exento factor.
        if (imp.TasaOCuota is { } tasa)
        {
            SetRequerido(el, "TasaOCuotaDR", FormatosSat.Tasa(tasa));
        }

        if (!EsExento(imp.TipoFactor))
        {
            SetRequerido(el, "ImporteDR", FormatosSat.Decimal(imp.Importe, 0));
        }

        return el;
    }

    private static XmlElement CrearImpuestosP(XmlDocument doc, ImpuestosPagoDto ip)
    {
        var el = doc.CreateElement("pago20", "ImpuestosP", NsPago20);

        if (ip.RetencionesP.Count > 0)
        {
            var ret = doc.CreateElement("pago20", "RetencionesP", NsPago20);
            foreach (var r in ip.RetencionesP)
            {
                ret.AppendChild(CrearImpuestoP(doc, r, trasladado: false));
            }
            el.AppendChild(ret);
        }

        if (ip.TrasladosP.Count > 0)
        {
            var tra = doc.CreateElement("pago20", "TrasladosP", NsPago20);
            foreach (var t in ip.TrasladosP)
            {
                tra.AppendChild(CrearImpuestoP(doc, t, trasladado: true));
            }
            el.AppendChild(tra);
        }

        return el;
    }

    /// <summary>
    /// Retentions return early with only ImpuestoP and ImporteP. Transfers add BaseP, TipoFactorP,
    /// an optional rate, and an amount unless the factor is Exento.
    /// </summary>
    private static XmlElement CrearImpuestoP(XmlDocument doc, ImpuestoDto imp, bool trasladado)
    {
        var el = doc.CreateElement("pago20", trasladado ? "TrasladoP" : "RetencionP", NsPago20);

        if (!trasladado)
        {
            SetRequerido(el, "ImpuestoP", imp.Clave);
            SetRequerido(el, "ImporteP", FormatosSat.Monto(imp.Importe));
            return el;
        }

        SetRequerido(el, "BaseP", FormatosSat.Monto(imp.Base));
        SetRequerido(el, "ImpuestoP", imp.Clave);
        SetRequerido(el, "TipoFactorP", imp.TipoFactor);
        if (imp.TasaOCuota is { } tasa)
        {
            SetRequerido(el, "TasaOCuotaP", FormatosSat.Tasa(tasa));
        }

        if (!EsExento(imp.TipoFactor))
        {
            SetRequerido(el, "ImporteP", FormatosSat.Monto(imp.Importe));
        }

        return el;
    }

    /// <summary>
    /// Case-insensitive, so "exento" also matches. A null tipoFactor returns false, so the amount
    /// is still written.
    /// </summary>
    private static bool EsExento(string? tipoFactor) =>
        string.Equals(tipoFactor, "Exento", StringComparison.OrdinalIgnoreCase);
}
