using Cfdi.Core.Modelo;
using Cfdi.Core.Resultados;

namespace Cfdi.Core.Abstractions;

/// <summary>
/// Regla de validación SAT. <see cref="AplicaA"/> decide si la regla corre sobre el
/// contexto; <see cref="Validar"/> la evalúa.
/// </summary>
public interface IReglaSat
{
    string Codigo { get; }
    string Descripcion { get; }
    CategoriaRegla Categoria { get; }
    NivelSeveridad SeveridadPorDefecto { get; }
    bool AplicaA(ContextoCfdi ctx);
    ResultadoRegla Validar(ContextoCfdi ctx);
}
