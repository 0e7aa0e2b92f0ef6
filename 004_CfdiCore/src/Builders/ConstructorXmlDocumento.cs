/*
 * Builds the root comprobante XML from a DocumentoDto. It first gets an empty document and root
 * element from the base class. It then sets the header attributes, converting dates, amounts and
 * the exchange rate to text through FormatosSat. Last, it hands the related CFDIs, issuer,
 * receiver, concepts and taxes to the inherited writers in a fixed sequence.
 */
using System;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Builders;

/// <summary>
/// Construye el <c>cfdi:Comprobante</c> raíz a partir de un
/// <see cref="DocumentoDto"/>: encabezado, emisor, receptor, conceptos y
/// impuestos. No incluye el complemento ni <c>Sello</c>/<c>Certificado</c>.
/// </summary>
public sealed class ConstructorXmlDocumento : XmlBuilderBase, IConstructorXmlDocumento
{
    /// <inheritdoc />
    public System.Xml.XmlDocument Construir(DocumentoDto documento)
    {
        // A null documento throws here, before any XML is created.
        ArgumentNullException.ThrowIfNull(documento);

        (System.Xml.XmlDocument doc, System.Xml.XmlElement root) = CrearDocumentoBase();

        SetOpcional(root, "Serie", documento.Serie);
        SetRequerido(root, "Folio", documento.FolioExterno);
        SetRequerido(root, "Fecha", FormatosSat.Fecha(documento.Fecha));
        SetRequerido(root, "FormaPago", documento.FormaPago);
        SetOpcional(root, "CondicionesDePago", documento.CondicionesDePago);
        SetRequerido(root, "SubTotal", FormatosSat.Monto(documento.SubTotal));
        SetRequerido(root, "Moneda", documento.Moneda);
        // TipoCambio is nullable: with no value the attribute is skipped entirely, and with a
        // value it is written as required.
        if (documento.TipoCambio is { } tipoCambio)
        {
            SetRequerido(root, "TipoCambio", FormatosSat.TipoCambio(tipoCambio));
        }
        SetRequerido(root, "Total", FormatosSat.Monto(documento.Total));
        SetRequerido(root, "TipoDeComprobante", documento.TipoDeComprobante);
        SetRequerido(root, "Exportacion", documento.Exportacion);
        SetRequerido(root, "MetodoPago", documento.MetodoPago);
        SetRequerido(root, "LugarExpedicion", documento.LugarExpedicion);

        EscribirCfdiRelacionados(root, documento.TipoRelacion, documento.CfdiRelacionados);
        EscribirEmisor(root, documento.Emisor);
        // UsoCFDI comes from the document itself and is passed next to the receiver data.
        EscribirReceptor(root, documento.Receptor, documento.UsoCFDI);
        EscribirConceptos(root, documento.Conceptos);
        EscribirImpuestosComprobante(root, documento.Impuestos);

        return doc;
    }
}
