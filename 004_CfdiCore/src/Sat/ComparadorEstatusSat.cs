namespace Cfdi.Core.Sat;

/// <summary>
/// Helpers inmutables de comparación de cadenas de estatus del SAT.
/// </summary>
public static class ComparadorEstatusSat
{
    /// <summary>
    /// Indica si <paramref name="aguja"/> aparece en <paramref name="estatus"/>, ignorando
    /// mayúsculas/minúsculas. Tolera estatus nulos (devuelve false).
    /// </summary>
    /// <param name="estatus">Estatus devuelto por el SAT.</param>
    /// <param name="aguja">Cadena a buscar (p.ej. "Vigente", "Cancelado").</param>
    public static bool Contiene(string? estatus, string aguja)
    {
        // Null status yields false rather than throwing. Surrounding whitespace is trimmed, and
        // the match is a case-insensitive substring, so "Vigente" also matches inside longer
        // status text.
        return estatus is not null
               && estatus.Trim().Contains(aguja, StringComparison.OrdinalIgnoreCase);
    }
}
