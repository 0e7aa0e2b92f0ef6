using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Implementación "no-op" de <see cref="IRegistroErrorTimbrado"/> usada como
/// valor por defecto del parámetro en todos los call-sites del pipeline
/// (<c>CfdiOrderService.GenerarXmlPorNumero</c>, <c>CFDICronJob</c>) donde no
/// hay BD de gobierno configurada — equivalente al comportamiento previo del
/// param default <c>erroresTimbrado = null</c>, en que el <c>catch</c> simple
/// devolvía <c>null</c> sin registrar ni reportar el fallo a ninguna parte.
/// Patrón análogo a <see cref="RegistroBloqueoFatalNulo"/>.
/// </summary>
public sealed class RegistroErrorTimbradoNulo : IRegistroErrorTimbrado
{
	/// <summary>
	/// Shared stateless instance. The task is already completed, so awaiting it never blocks or
	/// fails.
	/// </summary>
	public static readonly RegistroErrorTimbradoNulo Instancia = new();

	/// <summary>No-op intencional: no registra ni reporta el error en ninguna parte.</summary>
	public Task RegistrarAsync(ErrorTimbradoDto error, CancellationToken ct = default) =>
		Task.CompletedTask;
}
