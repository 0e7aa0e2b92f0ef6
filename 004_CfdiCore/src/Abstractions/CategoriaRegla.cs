namespace Cfdi.Core.Abstractions;

/// <summary>Familia a la que pertenece una regla SAT.</summary>
public enum CategoriaRegla
{
    Comun,
    Factura,
    Pago,
    Traslado,
    Documento,
    CartaPorte,
    ComercioExterior,
}
