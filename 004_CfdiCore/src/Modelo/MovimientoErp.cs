/*
 * Immutable record compared by value; Importe, Impuesto and Retencion stay as text, and Factura
 * may be null.
 */
namespace Cfdi.Core.Modelo;

public sealed record MovimientoErp(
    int Movimiento,
    string Fecha,
    string TipoMovimiento,
    int? Factura,
    string FolioFiscalFactura,
    string MetodoSat,
    string Importe,
    string Impuesto,
    string Retencion,
    string Estado
);
