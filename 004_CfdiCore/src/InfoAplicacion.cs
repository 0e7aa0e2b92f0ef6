using System.Globalization;
using System.Reflection;

namespace Cfdi.Core;

/**
 * <summary>
 * Contexto de ejecución global de la aplicación: los rasgos cuyo valor lo fija el
 * arranque y se usan en varios sitios (identificar la versión, mostrar el pie).
 * No contiene lógica de negocio.
 * </summary>
 */
public static class InfoAplicacion
{
	/** <summary>Identificador fijo de la aplicación (literal en minúsculas).</summary> */
	public const string Nombre = "cfdi";

	/** <summary>Nombre con el que la aplicación firma lo que escribe (ledger, bitácoras).</summary> */
	public static string Aplicacion => Nombre;

	/** <summary>Máximo de caracteres admitido para la versión.</summary> */
	private const int MaxLongitud = 40;

	/**
	 * <summary>
	 * Versión de la aplicación. Por defecto se compone a partir de la versión del
	 * ensamblado ejecutable; puede asignarse en el arranque. Se trunca a 40 caracteres.
	 * Los valores vacíos o en blanco se ignoran.
	 * </summary>
	 */
	public static string Version
	{
		get { return _version; }
		set
		{
			// Blank or null assignments keep the previous value, so the host can pass an unset
			// setting without wiping the default.
			if (string.IsNullOrWhiteSpace(value)) {
				return;
			}
			// Assigned values get the same 40-character limit as the default, e.g. a 45-character
			// string keeps its first 40.
			_version = Recortar(value);
		}
	}

	/** <summary>
	 *	Calcula la versión por defecto leyendo el ensamblado ejecutable: usa la versión
	 *	informativa sin los metadatos que siguen al signo '+' ("0.0.0" si no la hay) y le
	 *	añade el sufijo "(dev)".
	 * </summary>
	 */
	private static string VersionPorDefecto()
	{
		var ens	= Assembly.GetEntryAssembly();
		var info = ens?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
		var v	= string.IsNullOrWhiteSpace(info) ? "0.0.0" : info;
		// Build metadata after '+' is dropped, so "1.4.2+abc123" becomes "1.4.2 (dev)".
		var posMas = v.IndexOf('+');
		if (posMas >= 0) {
			v = v.Substring(0, posMas);
		}
		// The suffix is added before truncating, so a long informational version can lose part or
		// all of " (dev)".
		return Recortar(v + " (dev)");
	}

	/** <summary>Trunca el valor al máximo permitido.</summary> */
	private static string Recortar(string v)
	{
		if (v.Length > MaxLongitud) {
			return v.Substring(0, MaxLongitud);
		}
		return v;
	}

	/** <summary>Lectura estática: el ensamblado no cambia en la vida del proceso.</summary> */
	private static string _version = VersionPorDefecto();

	/**
	 * <summary>
	 * Fecha de compilación de la aplicación (UTC), leída del atributo
	 * <c>AssemblyMetadata "FechaBuild"</c> del ensamblado ejecutable. Sirve para
	 * identificar el build en diagnósticos. Es <c>null</c> si el atributo falta o no
	 * se puede interpretar; el consumidor debe cubrirlo.
	 * </summary>
	 */
	public static DateTimeOffset? FechaBuild
	{
		get { return _fechaBuild; }
	}

	/**
	 * <summary>
	 * Fecha de build en hora local, con formato fijo "dd MMM AAAA HH:mm" (meses en
	 * español, independiente de la cultura del proceso). Devuelve "fecha desconocida" si
	 * <see cref="FechaBuild"/> es null.
	 * </summary>
	 */
	public static string FechaBuildTexto
	{
		get
		{
			// A missing or unparsable build date shows as text instead of throwing.
			return _fechaBuild is { } f ? FormatearFecha(f) : "fecha desconocida";
		}
	}

	internal static string FormatearFecha(DateTimeOffset fecha)
	{
		// The stored value is UTC; conversion uses the process time zone, so the same build prints
		// different hours on different machines.
		var local = fecha.ToLocalTime();
		// Español fijo sin IFormatProvider: los nombres de mes de una cultura varían
		// según la plataforma; así solo van letras ASCII.
		return $"{local.Day:00} {MesesEs[local.Month - 1]} {local.Year:0000} "
			+ $"{local.Hour:00}:{local.Minute:00}";
	}

	/// <summary>
	/// Indexed by Month - 1, so it must hold exactly twelve entries in calendar order.
	/// </summary>
	private static readonly string[] MesesEs = [
		"Ene", "Feb", "Mar", "Abr", "May", "Jun",
		"Jul", "Ago", "Sep", "Oct", "Nov", "Dic",
	];

	internal static DateTimeOffset? ParsearFechaBuild(string? valor)
	{
		// Invariant culture plus AssumeUniversal means a value without an offset is read as UTC,
		// and AdjustToUniversal normalizes any offset to UTC; null or malformed input yields null.
		return DateTimeOffset.TryParse(
				valor, CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var f)
			? f
			: null;
	}

	private static DateTimeOffset? LeerFechaBuild()
	{
		// Any failure while reading attributes becomes null so the static initializer never throws
		// a type-initialization error.
		try {
			var ens = Assembly.GetEntryAssembly();
			var valor = ens?.GetCustomAttributes<AssemblyMetadataAttribute>()
				.FirstOrDefault(a => a.Key == ClaveFechaBuild)?.Value;
			return ParsearFechaBuild(valor);
		} catch {
			return null;
		}
	}

	private const string ClaveFechaBuild = "FechaBuild";

	/// <summary>
	/// Read once when the type initializes; later changes to the entry assembly are not seen.
	/// </summary>
	private static readonly DateTimeOffset? _fechaBuild = LeerFechaBuild();
}
