namespace Cfdi.Core.Modelo;

/// <summary>
/// Tipo de comprobante que el sistema timbra y cancela: cada valor tiene su timbrador, su
/// repositorio y su familia de reglas.
/// </summary>
public enum TipoComprobante
{
    Factura,
    Pago,
    Traslado,
    Documento,
}
