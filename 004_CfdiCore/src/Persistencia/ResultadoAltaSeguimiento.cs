using Cfdi.Core.Modelo;

namespace Cfdi.Core.Persistencia;

/// <summary>Resultado del UPSERT del seguimiento y, si existía, el estado anterior.</summary>
public sealed record ResultadoAltaSeguimiento(
    ResultadoUpsertSeguimiento Resultado,
    EstadoSeguimientoCancelacion? EstadoAnterior);
