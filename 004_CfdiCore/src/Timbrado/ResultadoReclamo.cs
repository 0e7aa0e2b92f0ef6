namespace Cfdi.Core.Timbrado;

/**
	* <summary>
	* Resultado del reclamo/cierre de estado del registro de timbrado: la transición,
	* el uuid, el intento vigente, si el reclamo arrebató un vencido
	* (<c>EraVencido</c>) y los segundos restantes.
	* </summary>
	*/
public sealed record ResultadoReclamo(
	EstadoReclamo Estado,
	string? Uuid = null,
	int? Intento = null,
	bool EraVencido = false,
	int? SegundosRestantes = null);
