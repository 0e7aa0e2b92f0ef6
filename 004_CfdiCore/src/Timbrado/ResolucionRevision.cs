namespace Cfdi.Core.Timbrado;
/// <summary>
/// Qué hacer con una fila del ledger que quedó en <see cref="EstadoReclamo.Revision"/>: si la
/// factura sí quedó timbrada → <see cref="Timbrado"/> + UUID; si no → <see cref="Fallido"/> para
/// que el folio se pueda reintentar.
/// </summary>
public enum ResolucionRevision
{
    /// <summary>No quedó timbrada: libera el reservado DESDE Revision para reintentar el folio.</summary>
    Fallido,
    /// <summary>Sí quedó timbrada: consagra el UUID y cierra el ciclo.</summary>
    Timbrado
}
