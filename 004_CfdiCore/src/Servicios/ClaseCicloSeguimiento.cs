/*
 * The two cycle classes: the normal Ciclo and the Retro sweep of old pending rows.
 */
namespace Cfdi.Core.Servicios;
public enum ClaseCicloSeguimiento
{
    Ciclo,
    Retro
}
