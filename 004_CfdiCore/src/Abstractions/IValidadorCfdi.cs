using Cfdi.Core.Resultados;

namespace Cfdi.Core.Abstractions;

/// <summary>Valida un comprobante contra las reglas SAT aplicables.</summary>
public interface IValidadorCfdi
{
    ResultadoValidacion Validar(ContextoCfdi ctx);
}
