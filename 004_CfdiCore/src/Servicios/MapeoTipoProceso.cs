using Cfdi.Core.Modelo;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Traduce el <c>tipo_proceso</c> de un registro de <c>t340_proceso</c> al tipo de comprobante
/// fiscal CFDI 4.0, y detecta el prefijo del marcador de anulación de la `documentacion`.
///
/// <para>
///   Un valor que no casa con <c>Factura</c>/<c>Pago</c>/<c>Documento</c>/<c>Traslado</c> se
///   devuelve como <see cref="TipoComprobante"/> nulo, para que <see cref="MapeadorCfdi"/> omita
///   las claves <c>moneda</c>, <c>clavemoneda</c> y <c>tipocambio</c> en lugar de detener el envío.
/// </para>
/// </summary>
public static class MapeoTipoProceso
{
	/// <summary>
	/// Returns (Factura, true) for "X Factura". Matching is exact and case-sensitive, so "factura"
	/// gives a null type.
	/// </summary>
	public static (TipoComprobante? Tipo, bool EsAnulacion) Interpretar(string? tipoProceso)
	{
		var texto = (tipoProceso ?? string.Empty).Trim();
		var esAnulacion = false;
		// A leading 'X' marks an annulment. The text is trimmed again after it is stripped, so "X
		// Pago" still matches Pago.
		if (texto.Length > 0 && texto[0] == 'X')
		{
			esAnulacion = true;
			texto = texto[1..].Trim();
		}
		var tipo = texto switch
		{
			"Factura" => (TipoComprobante?)TipoComprobante.Factura,
			"Pago" => TipoComprobante.Pago,
			"Documento" => TipoComprobante.Documento,
			"Traslado" => TipoComprobante.Traslado,
			"Nota de Crédito" => TipoComprobante.Documento,
			_ => null,
		};
		return (tipo, esAnulacion);
	}
}
