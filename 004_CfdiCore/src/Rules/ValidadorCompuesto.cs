using Cfdi.Core.Abstractions;
using Cfdi.Core.Resultados;
using Microsoft.Extensions.Logging;

namespace Cfdi.Core.Rules;

/// <summary>
/// Orquestador que recorre la colección <see cref="IReglaSat"/> inyectada por
/// DI aplicables al contexto, ejecuta <see cref="IReglaSat.Validar"/> y
/// captura excepciones para que una regla defectuosa nunca tumbe la corrida.
/// </summary>
public sealed class ValidadorCompuesto : IValidadorCfdi
{
    private readonly IReadOnlyList<IReglaSat> _reglas;
    private readonly ILogger<ValidadorCompuesto> _log;

    /// <summary>
    /// Construye el orquestador a partir de la colección de reglas registradas
    /// en DI, ordenadas por código.
    /// </summary>
    /// <param name="reglas">Reglas a ejecutar.</param>
    /// <param name="log">Logger para trazar errores no fatales.</param>
    public ValidadorCompuesto(
        IEnumerable<IReglaSat> reglas,
        ILogger<ValidadorCompuesto> log)
    {
        ArgumentNullException.ThrowIfNull(reglas);
        ArgumentNullException.ThrowIfNull(log);
        // Sorting by Codigo with ordinal comparison gives every run the same rule order and the
        // same result order, whatever order DI registers the rules in. ToArray takes a snapshot,
        // so the enumerable is consumed only once.
        _reglas = reglas.OrderBy(r => r.Codigo, StringComparer.Ordinal).ToArray();
        _log = log;
    }

    /// <inheritdoc />
    /// <remarks>
    /// Las excepciones de reglas concretas se capturan y se reportan como
    /// <see cref="ResultadoRegla.Excepcion(string, Exception)"/>: una regla
    /// rota debe quedar visible en el reporte, pero no detener el resto de
    /// reglas aplicables a la corrida.
    /// </remarks>
    public ResultadoValidacion Validar(ContextoCfdi ctx)
    {
        ArgumentNullException.ThrowIfNull(ctx);

        // Sized for the case where every rule applies. Rules skipped by AplicaA add no entry, so
        // the result holds no record of them.
        var resultados = new List<ResultadoRegla>(_reglas.Count);

        foreach (var regla in _reglas)
        {
            // If AplicaA itself throws, that exception is outside the try below and ends the whole
            // run.
            if (!regla.AplicaA(ctx))
            {
                continue;
            }

            // Each rule is isolated here. One rule that throws becomes an Excepcion result under
            // its own code, and the remaining rules still run.
            try
            {
                resultados.Add(regla.Validar(ctx));
            }
            catch (Exception ex)
            {
                _log.LogError(ex, "La regla {Codigo} lanzó excepción al validar contexto {Tipo}",
                    regla.Codigo, ctx.Tipo);
                resultados.Add(ResultadoRegla.Excepcion(regla.Codigo, ex));
            }
        }

        return new ResultadoValidacion(resultados);
    }
}
