/*
 * Two flags about an existing legacy install, used by PlanInstalacion.Construir.
 */
namespace Cfdi.Core.Estaciones;

public sealed record ContextoInstalacion(bool ExisteLegado, bool LegadoEsNuestroShim);
