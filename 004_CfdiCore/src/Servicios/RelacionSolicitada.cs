namespace Cfdi.Core.Servicios;

/// <summary>
/// Una relación entre comprobantes que se pide asentar: el tipo de relación y el folio del comprobante
/// relacionado.
/// </summary>
/// <param name="TipoRelacion">Clave del tipo de relación.</param>
/// <param name="RelacionadoFolio">Folio del comprobante relacionado.</param>
public sealed record RelacionSolicitada(string TipoRelacion, int RelacionadoFolio);
