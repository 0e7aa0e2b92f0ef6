using Cfdi.Core.Modelo;

namespace Cfdi.Supervisor.Servicios;

/// <summary>
/// Fila formateada de un concepto (<c>cfdi:Concepto</c>) para la vista previa: cada valor numérico se muestra como
/// cadena lista, con coma de miles. Agrupa en <see cref="Impuestos" /> los traslados y
/// retenciones del concepto para no repetir la fila por cada impuesto.
/// </summary>
public sealed record ConceptoVista(
    string ClaveProdServ,
    string NoIdentificacion,
    string Cantidad,
    string ClaveUnidad,
    string Unidad,
    string Descripcion,
    string ValorUnitario,
    string Descuento,
    string Importe,
    string ObjetoImp,
    string Impuestos);
