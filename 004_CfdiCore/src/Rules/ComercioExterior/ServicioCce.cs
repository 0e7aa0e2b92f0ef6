using Cfdi.Core.Modelo;

namespace Cfdi.Core.Rules.ComercioExterior;

/// <summary>
/// Helpers de negocio para CCE: identificamos mercancías de servicio
/// en base a la <c>UnidadAduana</c> o cruzando la <c>ClaveUnidad "E48"</c> de los
/// conceptos de la factura.
/// </summary>
internal static class ServicioCce
{
    /// <summary>
    /// When several concepts share an id, the last one's ClaveUnidad wins.
    /// </summary>
    public static Dictionary<string, string?> ClaveUnidadPorId(FacturaDto f)
    {
        var dict = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var c in f.Conceptos)
        {
            if (!string.IsNullOrWhiteSpace(c.NumeroIdentificacion))
            {
                dict[c.NumeroIdentificacion!] = c.ClaveUnidad;
            }
        }

        return dict;
    }

    public static bool EsServicio(
        MercanciaCceDto m,
        IReadOnlyDictionary<string, string?> claveUnidadPorId)
    {
        if (m.UnidadAduana == "99")
        {
            return true;
        }

        // A UnidadAduana other than '99' still counts as a service when the concept with the same
        // id uses E48. Matching is ordinal.
        return claveUnidadPorId.TryGetValue(m.NoIdentificacion, out var cu) && cu == "E48";
    }
}
