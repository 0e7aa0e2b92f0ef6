/*
 * Five states of the GetUuid diagnostic, from a missing pre-timbre to a PAC failure.
 */
namespace Cfdi.Core.Recovery;

public enum EstadoDiagnosticoGetUuid
{
    SinPreTimbre,
    SinConfiguracion,
    UuidEncontrado,
    PacNoReconoce,
    PacFallo
}
