using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Resultado de abandonar una cancelación pendiente. SinFila distingue "este comprobante nunca
/// pidió cancelación" de "no se puede abandonar en este estado"; Estado lleva la fase en la que
/// se quedó la fila cuando el abandono no procedió.
/// </summary>
public sealed record ResultadoAbandono(
    bool Abandonada,
    bool SinFila,
    string Mensaje,
    EstadoSeguimientoCancelacion? Estado);
