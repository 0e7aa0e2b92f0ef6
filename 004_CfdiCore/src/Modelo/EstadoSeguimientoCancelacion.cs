namespace Cfdi.Core.Modelo;

/// <summary>
/// Estado de una cancelación en la bitácora de seguimiento; se persiste como texto
/// a través de <see cref="MapeoEstadoSeguimiento"/>.
/// </summary>
public enum EstadoSeguimientoCancelacion
{
    Solicitada,
    EnProceso,
    Confirmable,
    Confirmada,
    Rechazada,
    NoEncontrada,
    ExposicionLegal,
    Abandonada,
}
