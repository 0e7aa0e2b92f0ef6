/*
 * Carries a login outcome: success flag, name and rejection reason.
 */
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

public sealed record ResultadoAutenticacion(
	bool Autenticado,
	string? Nombre,
	MotivoRechazoLogin Motivo
);
