using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Cfdi.Core.Catalogos;

/// <summary>
/// Base reutilizable para catálogos SAT respaldados por un JSON embebido.
/// Cada entrada del catálogo se indexa por su <c>Clave</c> al construir la instancia, así las
/// búsquedas son <c>O(1)</c>. El JSON debe ser embebido en el assembly vía <c>EmbeddedResource</c>.
/// </summary>
public abstract class CatalogoBase : ICatalogoSat
{
    /// <summary>
    /// Built once in the constructor and never modified, so lookups need no locking.
    /// </summary>
    private readonly Dictionary<string, EntradaCatalogo> _indice;

    /// <summary>
    /// Catalogs built through this overload report EsCompleto as false.
    /// </summary>
    protected CatalogoBase(string nombre, string nombreRecursoEmbebido)
        : this(nombre, nombreRecursoEmbebido, esCompleto: false)
    {
    }

    /// <summary>
    /// The resource is read and indexed here, so a missing resource, null JSON or duplicate key
    /// fails construction.
    /// </summary>
    protected CatalogoBase(string nombre, string nombreRecursoEmbebido, bool esCompleto)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nombre);
        ArgumentException.ThrowIfNullOrWhiteSpace(nombreRecursoEmbebido);

        Nombre = nombre;
        EsCompleto = esCompleto;
        // Loading runs last, after the names are validated, so a bad argument throws before any
        // resource is read.
        _indice = CargarIndice(nombreRecursoEmbebido);
    }

    public string Nombre { get; }

    public int TotalEntradas => _indice.Count;

    /// <summary>
    /// Indica si el catálogo concreto se declaró completo al construirse.
    /// </summary>
    public bool EsCompleto { get; }

    /// <summary>
    /// A null, empty or whitespace key returns false instead of throwing.
    /// </summary>
    public bool Existe(string clave)
    {
        if (string.IsNullOrWhiteSpace(clave))
        {
            return false;
        }

        // Matching is ordinal and case-sensitive, so "pue" does not find "PUE".
        return _indice.ContainsKey(clave);
    }

    /// <summary>
    /// Returns false for an unknown key; both validity bounds are inclusive.
    /// </summary>
    public bool EsVigente(string clave, DateTime fecha)
    {
        // Null becomes the empty string so TryGetValue does not throw on a null key.
        if (!_indice.TryGetValue(clave ?? string.Empty, out var entrada))
        {
            return false;
        }

        if (fecha < entrada.VigenteDesde)
        {
            return false;
        }

        // A missing VigenteHasta means the entry has no end date. For example, VigenteHasta
        // 2022-12-31 00:00 accepts that exact instant but not 10:00 the same day.
        return entrada.VigenteHasta is not { } hasta || fecha <= hasta;
    }

    public string? Descripcion(string clave)
    {
        if (!_indice.TryGetValue(clave ?? string.Empty, out var entrada))
        {
            return null;
        }

        return entrada.Descripcion;
    }

    /// <summary>
    /// Búsqueda directa por clave. Devuelve <c>null</c> si la clave no existe.
    /// Disponible para que los catálogos concretos expongan metadatos extra
    /// (por ejemplo <c>AplicaA</c> en <c>c_RegimenFiscal</c> o <c>RegimenesReceptor</c> en <c>c_UsoCFDI</c>).
    /// </summary>
    protected EntradaCatalogo? Lookup(string clave)
    {
        // Same null-to-empty handling as the public lookups.
        return _indice.TryGetValue(clave ?? string.Empty, out var entrada) ? entrada : null;
    }

    private static Dictionary<string, EntradaCatalogo> CargarIndice(string nombreRecursoEmbebido)
    {
        var assembly = typeof(CatalogoBase).Assembly;
        // The error lists every embedded resource name so a misspelled resource path is easy to
        // spot.
        using var stream = assembly.GetManifestResourceStream(nombreRecursoEmbebido)
                           ?? throw new InvalidOperationException(
                               $"No se encontró el recurso embebido '{nombreRecursoEmbebido}'. " +
                               $"Recursos disponibles: {string.Join(", ", assembly.GetManifestResourceNames())}");

        // Case-insensitive property names and string enums let the JSON use whatever casing its
        // keys were written in.
        var opciones = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() },
        };
        var entradas = JsonSerializer.Deserialize<EntradaCatalogo[]>(stream, opciones)
                       ?? throw new InvalidOperationException(
                           $"El recurso '{nombreRecursoEmbebido}' se deserializó como null. " +
                           "Verifica que el JSON esté bien formado.");

        // Pre-sized to the entry count; ordinal comparison matches Existe.
        var indice = new Dictionary<string, EntradaCatalogo>(entradas.Length, StringComparer.Ordinal);
        foreach (var entrada in entradas)
        {
            // A duplicate key stops loading, so the catalog never keeps only one of two
            // conflicting rows.
            if (!indice.TryAdd(entrada.Clave, entrada))
            {
                throw new InvalidOperationException(
                    $"Clave duplicada '{entrada.Clave}' en el catálogo '{nombreRecursoEmbebido}'.");
            }
        }
        return indice;
    }
}
