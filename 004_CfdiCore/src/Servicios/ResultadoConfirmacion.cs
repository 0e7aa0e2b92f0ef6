using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Outcome of confirming a cancellation (fetching its acuse and recording it in the ERP).
/// EstadoFinal is null when no tracking state applies.
/// </summary>
public sealed record ResultadoConfirmacion(
	bool Confirmada,
	string Mensaje,
	EstadoSeguimientoCancelacion? EstadoFinal,
	bool FalloSistemico = false,
	bool NoEnviada = false
);
