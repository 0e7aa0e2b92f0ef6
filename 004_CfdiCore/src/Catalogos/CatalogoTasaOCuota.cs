using System.Text.Json;

namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_TasaOCuota</c>: matriz de combinaciones válidas
/// <c>(Impuesto, TipoFactor, TasaOCuota)</c>. A diferencia de los
/// catálogos de claves simples, no deriva de <see cref="CatalogoBase"/>: su
/// estructura es multi-campo (cada entrada almacena tres valores primarios además
/// de los rangos por <c>Minimo</c>/<c>Maximo</c>), por lo que este catálogo maneja
/// su propio índice.
/// </summary>
public sealed class CatalogoTasaOCuota : ICatalogoTasaOCuota
{
    /// <remarks>
    /// <c>Factor</c> es el literal de <c>TipoFactor</c> y
    /// <c>Tipo</c> es el lado al que aplica la fila (Traslado|Retención).
    /// </remarks>
    private sealed record EntradaTasaOCuotaResuelta(
        string Impuesto,
        string Factor,
        string Tipo,
        IReadOnlyList<decimal>? Valores,
        decimal? Minimo,
        decimal? Maximo);

    /// <summary>
    /// Must match the embedded resource path exactly, or construction throws.
    /// </summary>
    private const string NombreRecurso = "Cfdi.Core.Catalogos.Resources.c_TasaOCuota.json";
    /// <summary>
    /// A rate counts as equal within 0.000001, so 0.16 matches "0.160000" despite rounding.
    /// </summary>
    private const decimal Tolerancia = 0.000001m;

    /// <summary>
    /// The key is "Impuesto|Factor|Tipo", built by ClaveDe, with ordinal matching.
    /// </summary>
    private readonly Dictionary<string, EntradaTasaOCuotaResuelta> _indice;

    /// <summary>
    /// Loads the whole matrix eagerly; any duplicate or unparsable value throws here.
    /// </summary>
    public CatalogoTasaOCuota()
    {
        _indice = Cargar();
        EsCompleto = true;
    }

    public int TotalEntradas => _indice.Count;

    public bool EsCompleto { get; }

    /// <summary>
    /// Valida si la ternia <c>(Impuesto, TipoFactor, Tipo)</c> existe y, si la fila
    /// tiene valores fijos, si la tasa recibida coincide con uno de ellos dentro de
    /// <see cref="Tolerancia"/>.
    /// </summary>
    public bool EsCombinacionValida(string impuesto, string tipoFactor, string tipo, decimal? tasaOCuota)
    {
        // Any blank part of the triple rejects the combination before any lookup.
        if (string.IsNullOrWhiteSpace(impuesto)
            || string.IsNullOrWhiteSpace(tipoFactor)
            || string.IsNullOrWhiteSpace(tipo))
        {
            return false;
        }

        // Uses the same format as loading, so casing must match the JSON exactly.
        var clave = ClaveDe(impuesto, tipoFactor, tipo);
        if (!_indice.TryGetValue(clave, out var entrada))
        {
            return false;
        }

        // Exento: el catálogo declara una fila con Valores = [] (sin campo Minimo/Maximo);
        // la tasa recibida debe venir en null (el campo TasaOCuota ni siquiera está
        // presente en el CFDI cuando TipoFactor=Exento).
        if (string.Equals(tipoFactor, "Exento", StringComparison.OrdinalIgnoreCase))
        {
            // Exento is valid only with no rate and a row whose Valores is present and empty.
            return !tasaOCuota.HasValue && entrada.Valores is { Count: 0 };
        }

        // Every non-Exento factor requires a rate.
        if (!tasaOCuota.HasValue)
        {
            return false;
        }

        // A fixed-value list takes precedence over Minimo/Maximo even when both are present.
        if (entrada.Valores is { Count: > 0 } valores)
        {
            foreach (var valor in valores)
            {
                if (Math.Abs(valor - tasaOCuota.Value) < Tolerancia)
                {
                    return true;
                }
            }
            return false;
        }

        // Rango continuo: filas con Minimo/Maximo.
        if (entrada.Minimo is { } minimo && entrada.Maximo is { } maximo)
        {
            // The tolerance widens both ends; for example, with a range of 0 to 0.3 a rate of
            // 0.3000005 is still accepted.
            return tasaOCuota.Value >= minimo - Tolerancia && tasaOCuota.Value <= maximo + Tolerancia;
        }

        // A row with neither values nor a full range accepts no rate.
        return false;
    }

    /// <summary>
    /// Also used by Cargar, so both sides build the key the same way.
    /// </summary>
    private static string ClaveDe(string impuesto, string factor, string tipo) => $"{impuesto}|{factor}|{tipo}";

    /// <summary>
    /// Parses every string value once at load time, so validation does no parsing.
    /// </summary>
    private static Dictionary<string, EntradaTasaOCuotaResuelta> Cargar()
    {
        using var stream = typeof(CatalogoTasaOCuota).Assembly.GetManifestResourceStream(NombreRecurso)
            ?? throw new InvalidOperationException(
                $"No se encontró el recurso embebido '{NombreRecurso}'.");

        // No enum converter is used, because every field here is a string.
        var opciones = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        var entradas = JsonSerializer.Deserialize<EntradaTasaOCuota[]>(stream, opciones)
            ?? throw new InvalidOperationException(
                $"El recurso '{NombreRecurso}' se deserializó como null.");

        // Pre-sized to the entry count, with ordinal comparison matching ClaveDe lookups.
        var indice = new Dictionary<string, EntradaTasaOCuotaResuelta>(entradas.Length, StringComparer.Ordinal);
        foreach (var entrada in entradas)
        {
            // Los valores del JSON vienen como cadenas con formato numérico
            // (p.ej. "0.000000"); se parsean en invariant culture para evitar
            // que un CurrentCulture con coma decimal los interprete mal.
            IReadOnlyList<decimal>? valoresParseados = entrada.Valores is null
                ? null
                : entrada.Valores.Select(ParseDecimal).ToList();

            // A null Minimo or Maximo stays null, which disables the range check for that row.
            var resuelta = new EntradaTasaOCuotaResuelta(
                entrada.Impuesto,
                entrada.Factor,
                entrada.Tipo,
                valoresParseados,
                entrada.Minimo is null ? null : ParseDecimal(entrada.Minimo),
                entrada.Maximo is null ? null : ParseDecimal(entrada.Maximo));

            var clave = ClaveDe(entrada.Impuesto, entrada.Factor, entrada.Tipo);
            // The same triple twice would make validation ambiguous, so loading fails instead.
            if (!indice.TryAdd(clave, resuelta))
            {
                throw new InvalidOperationException(
                    $"Combinación duplicada '{clave}' en c_TasaOCuota.json.");
            }
        }

        return indice;
    }

    /// <summary>
    /// NumberStyles.Float allows exponents and signs, and a malformed string throws a
    /// FormatException during load.
    /// </summary>
    private static decimal ParseDecimal(string s)
        => decimal.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
}
