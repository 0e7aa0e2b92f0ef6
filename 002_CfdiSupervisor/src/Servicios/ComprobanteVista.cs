using System.Collections.Generic;

namespace Cfdi.Supervisor.Servicios;

/// <summary>Vista legible de un comprobante: origen, secciones, conceptos, totales y relacionados, todo derivado del XML.</summary>
/// <remarks>
/// Los valores vienen del propio comprobante y se presentan como están ahí: el original no se modifica.
/// </remarks>
public sealed record ComprobanteVista(
    OrigenVista Origen,
    IReadOnlyList<SeccionVista> Secciones,
    IReadOnlyList<ConceptoVista> Conceptos,
    IReadOnlyList<(string Etiqueta, string Valor)> Totales,
    IReadOnlyList<string> Relacionados,
    IReadOnlyList<DocumentoPagoVista>? DocumentosPago = null);

/// <summary>Una sección de la vista: un título y sus pares etiqueta/valor.</summary>
public sealed record SeccionVista(
    string Titulo,
    IReadOnlyList<(string Etiqueta, string Valor)> Campos);

/// <summary>Una línea de un CFDI de Pago: un comprobante al que se aplicó un importe del Pago — <c>Pagos20:DoctoRelacionado</c>.</summary>
/// <remarks>
/// Lo que un REP paga no es necesariamente el total: puede ser una parcialidad. Por eso va el <c>SaldoInsoluto</c> junto
/// al <c>Pagado</c>.
/// </remarks>
public sealed record DocumentoPagoVista(
    string Uuid,
    string Serie,
    string Folio,
    string Parcialidad,
    string Moneda,
    string SaldoAnterior,
    string Pagado,
    string SaldoInsoluto,
    string ObjetoImp,
    string Impuestos);
