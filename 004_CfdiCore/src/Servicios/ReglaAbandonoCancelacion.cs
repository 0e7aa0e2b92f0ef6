/*
 * Decides whether a cancellation may be abandoned, given its state and failed confirmation
 * attempts.
 */
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

public static class ReglaAbandonoCancelacion
{
	public static bool PuedeAbandonar(
		EstadoSeguimientoCancelacion estado,
		int intentosConfirmacionFallidos,
		int umbralParaAbandonar
	)
	{
		// Confirmable needs a threshold of at least 1 reached by failures, e.g. threshold 3 allows
		// it at the third; threshold 0 never.
		return estado switch
		{
			EstadoSeguimientoCancelacion.Confirmada => false,
			EstadoSeguimientoCancelacion.Abandonada => false,
			EstadoSeguimientoCancelacion.Confirmable => umbralParaAbandonar >= 1
				&& intentosConfirmacionFallidos >= umbralParaAbandonar,
			_ => true,
		};
	}
}
