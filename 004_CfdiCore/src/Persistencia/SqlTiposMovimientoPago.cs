namespace Cfdi.Core.Persistencia;

/// <summary>
/// Predicado SQL que decide si un movimiento ERP genera un complemento de pago.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>Los tipos de movimiento configurados en <c>Datos_generales</c>, alineados a la
/// derecha en 7 caracteres: <c>tm_pagos_clientes</c> (pago, '1' si está vacío) y
/// <c>tm_pagos_compensacion</c> (compensación, sólo si tiene valor).</description></item>
/// <item><description>Además, las formas de pago SAT 17, 15 y 12.</description></item>
/// </list>
/// </remarks>
internal static class SqlTiposMovimientoPago
{
    // Solo los dos campos configurables, en un literal sin interpolación.
    private const string TiposConfigurados =
        """
                       SELECT RIGHT(SPACE(7) + ISNULL(NULLIF(LTRIM(RTRIM(dg.tm_pagos_clientes)), ''), '1'), 7)
                       FROM   Datos_generales dg
                       UNION ALL
                       SELECT RIGHT(SPACE(7) + LTRIM(RTRIM(dg.tm_pagos_compensacion)), 7)
                       FROM   Datos_generales dg
                       WHERE  NULLIF(LTRIM(RTRIM(dg.tm_pagos_compensacion)), '') IS NOT NULL
        """;

    /// <summary>
    /// Condición entre paréntesis: compara el tipo del movimiento contra los tipos configurados
    /// o la forma SAT contra las formas de pago fijas.
    /// </summary>
    /// <param name="aliasMovimiento">
    /// Alias de la tabla de movimientos ERP; su columna <c>tipo_movimiento</c> se compara contra
    /// <c>Datos_generales</c>.
    /// </param>
    /// <param name="aliasTipo">Alias de la tabla de tipos de movimiento (<c>forma_sat</c>).</param>
    internal static string Predicado(string aliasMovimiento, string aliasTipo) =>
        $"({aliasMovimiento}.tipo_movimiento IN (\n{TiposConfigurados})\n" +
        $"                     OR {aliasTipo}.forma_sat IN ('17','15','12'))";
}
