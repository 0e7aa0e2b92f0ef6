namespace Cfdi.Supervisor.Forms;

/// <summary>
/// Resultado por comprobante de una operación, para el resumen del avance.
/// </summary>
/// <param name="Folio">Folio del comprobante.</param>
/// <param name="Resultado">Código del resultado.</param>
/// <param name="Detalle">Precisión del resultado.</param>
internal sealed record ResumenOperacionFila(string Folio, string Resultado, string Detalle);
