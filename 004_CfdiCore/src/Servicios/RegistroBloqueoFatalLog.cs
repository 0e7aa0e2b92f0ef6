using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Implementación por defecto: registra el bloqueo Fatal de timbrado como advertencia en el log.
/// </summary>
public sealed class RegistroBloqueoFatalLog : IRegistroBloqueoFatal
{
	private readonly ILogger<RegistroBloqueoFatalLog> _log;

	public RegistroBloqueoFatalLog(ILogger<RegistroBloqueoFatalLog> log) =>
		_log = log;

	/// <summary>
	/// Logged as a warning with structured fields, not thrown. Stamping flow continues after this
	/// call.
	/// </summary>
	public void Registrar(BloqueoFatalDto bloqueo) =>
		_log.LogWarning(
			"Bloqueo Fatal de timbrado: Tipo={Tipo} Folio={Folio} Rfc={Rfc} Pasada={Pasada} CodigosFatal={CodigosFatal}",
			bloqueo.Tipo, bloqueo.Folio, bloqueo.Rfc, bloqueo.Pasada, bloqueo.CodigosFatal);
}
