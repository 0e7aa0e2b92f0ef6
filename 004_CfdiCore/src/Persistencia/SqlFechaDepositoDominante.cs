namespace Cfdi.Core.Persistencia;

/// <summary>
/// SQL canónico para derivar la <c>fecha_pago</c> (REP PPD) desde los depósitos del documento
/// vinculado en <c>Valores</c>.
/// </summary>
/// <remarks>
///   <list type="bullet">
///     <item>El movimiento principal es el de mayor <c>importe</c> NO cancelado del documento.</item>
///     <item>Cada documento recibe UNA fecha exacta (TOP 1 sobre <c>Valores</c>).</item>
///   </list>
/// El alias del documento se inyecta como parámetro para que cada consulta pueda referirse al
/// suyo según el JOIN.
/// </remarks>
internal static class SqlFechaDepositoDominante
{
    /// <summary>
    /// Devuelve la expresión T-SQL que resuelve la fecha del principal del documento
    /// referenciado por <paramref name="aliasDocumento"/>.
    /// </summary>
    internal static string Expresion(string aliasDocumento)
    {
        // aliasDocumento is concatenated into the SQL text, so it must be a fixed alias and never
        // input data. If all deposits are cancelled or none exist, the subquery yields NULL.
        return
            "(SELECT TOP 1 v.fecha_deposito\r\n" +
            "          FROM Valores v\r\n" +
            "          WHERE v.documento = " + aliasDocumento + ".documento\r\n" +
            "            AND v.estado_actual <> 'Cancelado'\r\n" +
            "          ORDER BY v.importe DESC)";
    }
}
