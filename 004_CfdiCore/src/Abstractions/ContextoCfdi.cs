using System.Xml;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Abstractions;

/// <summary>
/// Lo que las reglas SAT evalúan: el DTO del comprobante según su tipo, los comprobantes de
/// origen que un documento relaciona y, una vez construido, el XML.
/// </summary>
public sealed record ContextoCfdi
{
    public TipoComprobante Tipo { get; init; }
    public FacturaDto? Factura { get; init; }
    public PagoDto? Pago { get; init; }
    public TrasladoDto? Traslado { get; init; }
    public DocumentoDto? Documento { get; init; }

    /// <summary>Facturas que un documento relaciona por UUID.</summary>
    public IReadOnlyList<FacturaDto>? FacturasOrigen { get; init; }

    /// <summary>Traslados que un documento relaciona por UUID (relación 03).</summary>
    public IReadOnlyList<TrasladoDto>? TrasladosOrigen { get; init; }

    /// <summary>XML del comprobante; lo adjunta el timbrado tras construirlo (con <c>with</c>).</summary>
    public XmlDocument? Xml { get; init; }

    public static ContextoCfdi ParaFactura(FacturaDto dto) => new() { Tipo = TipoComprobante.Factura, Factura = dto };

    public static ContextoCfdi ParaPago(PagoDto dto) => new() { Tipo = TipoComprobante.Pago, Pago = dto };

    public static ContextoCfdi ParaTraslado(TrasladoDto dto) => new() { Tipo = TipoComprobante.Traslado, Traslado = dto };

    public static ContextoCfdi ParaDocumento(DocumentoDto dto) => new() { Tipo = TipoComprobante.Documento, Documento = dto };

    public static ContextoCfdi ParaDocumento(
        DocumentoDto dto, List<FacturaDto> facturasOrigen, List<TrasladoDto> trasladosOrigen)
        => ParaDocumento(dto) with { FacturasOrigen = facturasOrigen, TrasladosOrigen = trasladosOrigen };
}
