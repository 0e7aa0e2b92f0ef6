using System.Xml;
using Cfdi.Core.CadenaOriginal;
using Cfdi.Core.Recovery;

namespace Cfdi.Core.Servicios;

/// <summary>
/// Persistencia del XML timbrado en la BD, con cadena original y política de reintentos.
/// </summary>
internal static class PersistenciaTimbrado
{
	/// <summary>
	/// Genera la cadena original del XML timbrado, ejecuta <paramref name="guardarEnRepo"/> bajo la
	/// política de reintentos y devuelve la tarea resultante.
	/// </summary>
	public static Task GuardarEnBdConReintentoAsync(
		IProveedorCadenaOriginal cadena,
		IPoliticaReintentoBd politica,
		byte[] xmlTimbrado,
		int folio,
		string contexto,
		Func<byte[], int, string, CancellationToken, Task> guardarEnRepo,
		CancellationToken ct)
	{
		// The original string is built once, before any retry, so every attempt stores the same
		// value. Malformed XML throws here, before anything is written.
		var doc = new XmlDocument { PreserveWhitespace = false };
		using (var ms = new MemoryStream(xmlTimbrado)) doc.Load(ms);
		var cadenaTimbrada = cadena.Generar(doc);
		return politica.EjecutarConReintentosAsync(
			ct2 => guardarEnRepo(xmlTimbrado, folio, cadenaTimbrada, ct2),
			contexto, ct);
	}

	/// <summary>
	/// Inserta la fila del timbrado evitando la inserción redundante y los conflictos, sin
	/// pisar el comprobante ya capturado. Devuelve <c>true</c> si inserta y <c>false</c> si
	/// el guardado era redundante y NO se hizo.
	///
	/// <para>
	/// Tres casos sobre el UUID del timbre bajo guardado:
	/// <list type="bullet">
	///   <item><description>
	///     Ausente → se guarda.
	///   </description></item>
	///   <item><description>
	///     Existente con el mismo UUID y el folio ya respaldándolo: NO se guarda y se
	///     devuelve <c>false</c>.
	///   </description></item>
	///   <item><description>
	///     Existente con OTRO UUID (folio re-timbrado o UUID respaldado por otro folio) →
	///     <see cref="ConflictoPersistenciaException"/>.
	///   </description></item>
	/// </list>
	/// </para>
	/// </summary>
	public static async Task<bool> GuardarIdempotenteAsync(
		Func<Task<bool>> existeUuid,
		Func<Task<string?>> uuidActualDelFolio,
		string uuidEntrante,
		IProveedorCadenaOriginal cadena,
		IPoliticaReintentoBd politica,
		byte[] xmlTimbrado,
		int folio,
		string contexto,
		Func<byte[], int, string, CancellationToken, Task> guardarEnRepo,
		CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(existeUuid);
		ArgumentNullException.ThrowIfNull(uuidActualDelFolio);

		// The folio is checked first. A folio already holding a different UUID is refused even
		// when the incoming UUID is stored nowhere.
		var uuidDelFolio = await uuidActualDelFolio().ConfigureAwait(false);
		// UUIDs are compared ignoring case, so an upper-case and a lower-case copy of the same
		// UUID count as equal.
		var folioRespaldaElUuid = !string.IsNullOrEmpty(uuidDelFolio)
			&& string.Equals(uuidDelFolio, uuidEntrante, StringComparison.OrdinalIgnoreCase);

		if (!string.IsNullOrEmpty(uuidDelFolio) && !folioRespaldaElUuid)
		{
			throw new ConflictoPersistenciaException(
				$"Folio {folio} ya tiene el UUID {uuidDelFolio} persistido (re-timbrado); " +
				$"NO se sobrescribe con el UUID entrante {uuidEntrante}.");
		}

		if (await existeUuid().ConfigureAwait(false))
		{
			// Same UUID already backed by this folio: a repeated save is a no-op returning false,
			// not an error.
			if (folioRespaldaElUuid) return false;
			throw new ConflictoPersistenciaException(
				$"El UUID {uuidEntrante} ya está persistido bajo OTRO folio; el folio {folio} " +
				$"no lo respalda. NO se escribe: revisar el cruce antes de decidir.");
		}

		// Reached only when the folio has no UUID or already holds this one, and the UUID is not
		// stored anywhere.
		await GuardarEnBdConReintentoAsync(cadena, politica, xmlTimbrado, folio, contexto, guardarEnRepo, ct)
			.ConfigureAwait(false);
		return true;
	}
}
