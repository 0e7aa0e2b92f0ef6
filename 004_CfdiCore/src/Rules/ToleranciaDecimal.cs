namespace Cfdi.Core.Rules;

/// <summary>
/// Tolerancia decimal constante aplicada en las comparaciones monetarias
/// del SAT (CFDI 4.0). Fija la tolerancia en un único lugar para evitar
/// divergencias entre reglas.
/// </summary>
/// <remarks>
/// El SAT acepta una diferencia de un centavo (0.01) entre totales calculados
/// y declarados. Las reglas que cierren sumas de montos deben consumir este
/// helper en lugar de duplicar la constante.
/// </remarks>
public static class ToleranciaDecimal
{
    /// <summary>
    /// Tolerancia estándar SAT: un centavo (<c>0.01m</c>).
    /// </summary>
    public static readonly decimal ToleranciaEstandar = 0.01m;

    /// <summary>
    /// Compara dos decimales dentro de una tolerancia explícita.
    /// </summary>
    /// <param name="a">Primer valor.</param>
    /// <param name="b">Segundo valor.</param>
    /// <param name="tolerancia">Tolerancia absoluta a aceptar.</param>
    /// <returns>true si <c>|a-b| &lt;= tolerancia</c>.</returns>
    public static bool AproximadamenteIgual(decimal a, decimal b, decimal tolerancia)
        => Math.Abs(a - b) <= tolerancia;

    /// <summary>
    /// Compara dos decimales usando la <see cref="ToleranciaEstandar"/> SAT.
    /// </summary>
    public static bool AproximadamenteIgual(decimal a, decimal b)
        => AproximadamenteIgual(a, b, ToleranciaEstandar);
}
