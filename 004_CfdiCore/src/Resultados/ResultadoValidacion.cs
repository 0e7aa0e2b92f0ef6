/*
 * Aggregates per-rule results; every flag is recomputed by scanning the list on each access.
 */
using Cfdi.Core.Modelo;

namespace Cfdi.Core.Resultados;

/// <summary>Resultado agregado de validar un CFDI contra todas las reglas aplicables.</summary>
public sealed record ResultadoValidacion(IReadOnlyList<ResultadoRegla> Resultados)
{
    public static ResultadoValidacion Vacia => new(Array.Empty<ResultadoRegla>());

    public bool TieneFatales =>
        Resultados.Any(r => !r.Pasa && r.Severidad == NivelSeveridad.Fatal);

    /// <summary>
    /// Counts Error and every higher level, relying on the order of NivelSeveridad values.
    /// </summary>
    public bool TieneErrores =>
        Resultados.Any(r => !r.Pasa && r.Severidad >= NivelSeveridad.Error);

    /// <summary>
    /// True only when something failed and no failure reaches Error.
    /// </summary>
    public bool SoloAdvertencias => !TieneErrores && Resultados.Any(r => !r.Pasa);

    public IEnumerable<ResultadoRegla> Fallas => Resultados.Where(r => !r.Pasa);

    public IEnumerable<ResultadoRegla> Pasadas => Resultados.Where(r => r.Pasa);
}
