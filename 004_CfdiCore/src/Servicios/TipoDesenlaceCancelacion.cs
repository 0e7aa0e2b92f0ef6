using Cfdi.Core.Pac;
namespace Cfdi.Core.Servicios;
/// <summary>
/// Desenlace de la fachada de cancelación.
/// </summary>
public enum TipoDesenlaceCancelacion
{
    /// <summary>
    /// El PAC aceptó y se obtuvo su acuse FINAL.
    /// </summary>
    Cancelada,
    /// <summary>
    /// La cancelación sigue en proceso.
    /// </summary>
    EnProceso,
    /// <summary>
    /// Se desconoce si el PAC aceptó.
    /// </summary>
    SinConfirmar,
    /// <summary>
    /// Rechazo confirmado con el PAC.
    /// </summary>
    Rechazada,
    /// <summary>
    /// Sin contacto verificable con el PAC.
    /// </summary>
    NoEnviada
}
