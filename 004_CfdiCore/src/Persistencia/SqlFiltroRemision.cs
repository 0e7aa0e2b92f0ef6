namespace Cfdi.Core.Persistencia;

/// <summary>
/// Predicado canónico que excluye remisiones (factura <c>es_remision = 1</c>) de los listados.
/// </summary>
/// <remarks>
/// Centralizado aquí para que cualquier cambio de la regla se aplique en un solo punto en lugar
/// de repetir <c>"ISNULL(&lt;alias&gt;.es_remision, 0) = 0"</c> en cada repositorio.
/// </remarks>
internal static class SqlFiltroRemision
{
    /// <summary>
    /// Devuelve el predicado T-SQL que excluye las facturas marcadas como remisión cuando se
    /// embebe en un <c>WHERE</c>. Recibe el alias ya resuelto de la tabla de facturas
    /// en el <c>FROM</c> de la consulta.
    /// </summary>
    internal static string Predicado(string aliasFactura)
    {
        // ISNULL makes a NULL es_remision count as not a remission, so those rows are kept. The
        // alias is concatenated into the SQL.
        return "ISNULL(" + aliasFactura + ".es_remision, 0) = 0";
    }
}
