/*
 * Computes the next cancellation-tracking state from the current state and the SAT query; checks
 * run in a fixed order and the first match wins.
 */
using Cfdi.Core.Modelo;
using Cfdi.Core.Sat;

namespace Cfdi.Core.Servicios;

public static class MaquinaEstadoCancelacion
{
	public static EstadoSeguimientoCancelacion Transicionar(
		EstadoSeguimientoCancelacion actual,
		EstadoSatCfdi sat,
		bool espejoAsentado,
		bool graciaAgotada
	)
	{
		ArgumentNullException.ThrowIfNull(sat);

		// Confirmada and Abandonada are terminal, so later SAT answers never move them.
		if (actual is EstadoSeguimientoCancelacion.Confirmada or EstadoSeguimientoCancelacion.Abandonada)
		{
			return actual;
		}

		if (sat.Estado == EstadoSat.NoEncontrado)
		{
			return EstadoSeguimientoCancelacion.NoEncontrada;
		}

		if (sat.Estado == EstadoSat.Cancelado)
		{
			return espejoAsentado
				? EstadoSeguimientoCancelacion.Confirmada
				: EstadoSeguimientoCancelacion.Confirmable;
		}

		if (ComparadorEstatusSat.Contiene(sat.EstatusCancelacion, "En proceso"))
		{
			return EstadoSeguimientoCancelacion.EnProceso;
		}

		if (ComparadorEstatusSat.Contiene(sat.EstatusCancelacion, "Solicitud rechazada"))
		{
			return EstadoSeguimientoCancelacion.Rechazada;
		}

		// Reached only when SAT reports no cancellation and no pending or rejected request: a
		// posted mirror means exposure at once, otherwise only after grace runs out.
		if (espejoAsentado)
		{
			return EstadoSeguimientoCancelacion.ExposicionLegal;
		}

		if (!graciaAgotada)
		{
			return EstadoSeguimientoCancelacion.Solicitada;
		}

		return EstadoSeguimientoCancelacion.ExposicionLegal;
	}
}
