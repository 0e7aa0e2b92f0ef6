/*
 * Carries a re-request outcome; both trailing flags default to false.
 */
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

public sealed record ResultadoResolicitud(
	bool Resolicitada,
	string Mensaje,
	EstadoSeguimientoCancelacion? EstadoFinal,
	bool FalloSistemico = false,
	bool NoEnviada = false
);
