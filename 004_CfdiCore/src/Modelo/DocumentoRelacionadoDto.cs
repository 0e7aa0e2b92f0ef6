using System.Collections.Generic;

namespace Cfdi.Core.Modelo;

/// <summary>
/// Positional record, so equality compares every field by value; the two tax lists are compared by
/// reference, not by content. Origin fields and ImpSaldoAntErp default to null when omitted.
/// </summary>
public sealed record DocumentoRelacionadoDto(
   string IdDocumento,
   string MonedaDR,
   decimal? EquivalenciaDR,
   int NumParcialidad,
   decimal ImpSaldoAnt,
   decimal ImpPagado,
   decimal ImpSaldoInsoluto,
   string ObjetoImpDR,
   IReadOnlyList<ImpuestoDto> TrasladosDR,
   IReadOnlyList<ImpuestoDto> RetencionesDR,
   string? Serie = null,
   string? Folio = null,
   // Campos necesarios para complemento de pago (igual que factura)
   IReadOnlyList<TrasladoOrigenDto>? TrasladosOrigen = null,
   decimal? TotalOrigen = null,
   IReadOnlyList<TrasladoOrigenDto>? RetencionesOrigen = null,
   string? ObjetoImpOrigen = null,
   // ImpSaldoAnt original del ERP (antes de la regla CFDI)
   decimal? ImpSaldoAntErp = null
);
