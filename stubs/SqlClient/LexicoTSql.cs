// Part of the Microsoft.Data.SqlClient stand-in: reads T-SQL text into pieces (parentheses
// nested as groups, comments dropped, [name] and N'...' as PostgreSQL writes them) and writes
// pieces back as text.
using System.Text;

namespace Microsoft.Data.SqlClient;

internal static class LexicoTSql
{
    private static readonly string[] SimbolosDobles = { "<>", "<=", ">=", "!=", "::", "=>", "||" };

    internal static List<PiezaTSql> Leer(string sql)
    {
        var pila = new Stack<List<PiezaTSql>>();
        var actual = new List<PiezaTSql>();
        var i = 0;
        while (i < sql.Length)
        {
            var c = sql[i];
            var siguiente = i + 1 < sql.Length ? sql[i + 1] : '\0';
            if (char.IsWhiteSpace(c))
            {
                i++;
            }
            else if (c == '-' && siguiente == '-')
            {
                var fin = sql.IndexOf('\n', i);
                i = fin < 0 ? sql.Length : fin + 1;
            }
            else if (c == '/' && siguiente == '*')
            {
                var fin = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                i = fin < 0 ? sql.Length : fin + 2;
            }
            else if (c == '(')
            {
                pila.Push(actual);
                actual = new List<PiezaTSql>();
                i++;
            }
            else if (c == ')')
            {
                if (pila.Count == 0) throw new InvalidOperationException("Unbalanced ')' in: " + sql);
                var grupo = PiezaTSql.Grupo(actual);
                actual = pila.Pop();
                actual.Add(grupo);
                i++;
            }
            else if ((c == 'N' || c == 'n') && siguiente == '\'')
            {
                // Only the N is skipped, so N'...' then comes out as a plain string, the same as
                // '...'.
                i++;
            }
            else if (c == '\'')
            {
                var j = i + 1;
                while (j < sql.Length && !(sql[j] == '\'' && (j + 1 >= sql.Length || sql[j + 1] != '\'')))
                    j += sql[j] == '\'' ? 2 : 1;
                actual.Add(new PiezaTSql(TipoPieza.Cadena, sql.Substring(i, j + 1 - i)));
                i = j + 1;
            }
            else if (c == '[')
            {
                var fin = sql.IndexOf(']', i);
                // The brackets are dropped rather than turned into double quotes, so PostgreSQL
                // reads the name as it reads any unquoted name, folded to lower case.
                actual.Add(PiezaTSql.Palabra(sql.Substring(i + 1, fin - i - 1)));
                i = fin + 1;
            }
            else if (c == '@')
            {
                var j = i + 1;
                while (j < sql.Length && (sql[j] == '@' || char.IsLetterOrDigit(sql[j]) || sql[j] == '_')) j++;
                actual.Add(new PiezaTSql(TipoPieza.Parametro, sql.Substring(i, j - i)));
                i = j;
            }
            else if (char.IsDigit(c) || (c == '.' && char.IsDigit(siguiente)))
            {
                var j = i;
                while (j < sql.Length && (char.IsDigit(sql[j]) || sql[j] == '.')) j++;
                actual.Add(new PiezaTSql(TipoPieza.Numero, sql.Substring(i, j - i)));
                i = j;
            }
            else if (char.IsLetter(c) || c == '_' || c == '#' || c == '"')
            {
                var j = i + 1;
                if (c == '"')
                    j = sql.IndexOf('"', i + 1) + 1;
                else
                    while (j < sql.Length && (char.IsLetterOrDigit(sql[j]) || sql[j] == '_' || sql[j] == '$' || sql[j] == '#')) j++;
                actual.Add(PiezaTSql.Palabra(sql.Substring(i, j - i)));
                i = j;
            }
            else
            {
                var dos = i + 1 < sql.Length ? sql.Substring(i, 2) : string.Empty;
                var largo = Array.IndexOf(SimbolosDobles, dos) >= 0 ? 2 : 1;
                actual.Add(PiezaTSql.Simbolo(sql.Substring(i, largo)));
                i += largo;
            }
        }
        if (pila.Count != 0) throw new InvalidOperationException("Unbalanced '(' in: " + sql);
        return actual;
    }

    internal static string Escribir(IEnumerable<PiezaTSql> piezas)
    {
        var sb = new StringBuilder();
        PiezaTSql? anterior = null;
        foreach (var p in piezas)
        {
            var pegada = anterior is null || anterior.EsSimbolo(".") || anterior.EsSimbolo("::")
                || p.EsSimbolo(".") || p.EsSimbolo(",") || p.EsSimbolo("::") || p.EsSimbolo(";")
                || (p.Tipo == TipoPieza.Grupo && anterior.Tipo == TipoPieza.Palabra && !EsPalabraClave(anterior));
            if (!pegada) sb.Append(' ');
            sb.Append(p);
            anterior = p;
        }
        return sb.ToString();
    }

    /// <summary>The pieces of a list between its top-level commas (or other separator).</summary>
    internal static List<List<PiezaTSql>> Partir(List<PiezaTSql> piezas, string separador)
    {
        var partes = new List<List<PiezaTSql>> { new() };
        foreach (var p in piezas)
        {
            if (p.EsSimbolo(separador)) partes.Add(new List<PiezaTSql>());
            else partes[partes.Count - 1].Add(p);
        }
        return partes;
    }

    private static bool EsPalabraClave(PiezaTSql p)
        => p.Es("IN") || p.Es("AS") || p.Es("FROM") || p.Es("JOIN") || p.Es("LATERAL") || p.Es("EXISTS")
           || p.Es("AND") || p.Es("OR") || p.Es("NOT") || p.Es("VALUES") || p.Es("ON") || p.Es("WHERE")
           || p.Es("SELECT") || p.Es("THEN") || p.Es("ELSE") || p.Es("WHEN") || p.Es("APPLY") || p.Es("INTO");
}
