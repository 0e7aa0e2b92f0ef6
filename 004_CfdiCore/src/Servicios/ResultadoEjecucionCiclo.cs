namespace Cfdi.Core.Servicios;

/// <summary>
/// Resultado de pedir una corrida del ciclo de seguimiento: si corrió, su resumen y, si no,
/// por qué.
/// </summary>
public sealed record ResultadoEjecucionCiclo(
	DesenlaceEjecucionCiclo Desenlace,
	ResumenCicloSeguimiento Resumen,
	string Mensaje
);
