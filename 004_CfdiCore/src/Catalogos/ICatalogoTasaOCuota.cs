namespace Cfdi.Core.Catalogos;

/// <summary>
/// Catálogo SAT <c>c_TasaOCuota</c>: matriz de combinaciones válidas
/// <c>(Impuesto, TipoFactor, TasaOCuota)</c> usada para validar cada concepto.
/// A diferencia del resto de catálogos de claves simples, no extiende
/// <see cref="ICatalogoSat"/> porque su estructura (tres campos por entrada) no
/// mapea a un par <c>clave→descripción</c> único.
/// </summary>
public interface ICatalogoTasaOCuota
{
    /// <summary>
    /// Number of triples loaded.
    /// </summary>
    int TotalEntradas { get; }

    /// <summary>
    /// Always true in CatalogoTasaOCuota.
    /// </summary>
    bool EsCompleto { get; }

    /// <summary>
    /// Valida si la ternia <c>(Impuesto, TipoFactor, Tipo)</c> existe en la matriz
    /// SAT y, si la fila tiene valores fijos, si la tasa recibida es uno de ellos
    /// dentro de tolerancia 1e-6.
    /// </summary>
    /// <remarks>
    /// Una fila con <c>TipoFactor=Exento</c> solo acepta <paramref name="tasaOCuota"/> nulo.
    /// </remarks>
    bool EsCombinacionValida(string impuesto, string tipoFactor, string tipo, decimal? tasaOCuota);
}
