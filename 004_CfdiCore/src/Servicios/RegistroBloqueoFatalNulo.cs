using Cfdi.Core.Abstractions;
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Implementación "no-op" para consumidores que no requieren registro de
/// bloqueo Fatal (equivalente al comportamiento del caller directo que devuelve
/// null en el catch, sin ejecutar lógica alguna). Usada en dos contextos: (1)
/// <c>CfdiOrder.cs:1497-1504</c> dentro del pipeline NopCommerce, que ya tiene
/// su propio atajo pre-pipeline para Fatal (no llama al pipeline) y no consume
/// el bloqueo; (2) tareas standalone que invocan el pipeline sin proceso padre
/// asociado (ej. pruebas de integración, tareas de mantenimiento).
/// </summary>
public sealed class RegistroBloqueoFatalNulo : IRegistroBloqueoFatal
{
	/// <summary>
	/// Single shared instance. The private constructor prevents any other instance.
	/// </summary>
	public static RegistroBloqueoFatalNulo Instancia { get; } = new();

	private RegistroBloqueoFatalNulo() { }

	/// <summary>No-op intencional: no registra ni reporta el bloqueo en ninguna parte.</summary>
	public void Registrar(BloqueoFatalDto bloqueo) { }
}
