// Part of the Microsoft.Data.SqlClient stand-in: rewrites one T-SQL statement, read into pieces,
// into PostgreSQL: select-list `alias = expr`, TOP n, CROSS/OUTER APPLY, CONVERT/CAST/TRY_CONVERT,
// DATEADD, STUFF(... FOR XML PATH('')), UPDATE alias ... FROM table alias. What the prelude
// (stubs/sqlserver/00_prelude.sql) absorbs (ISNULL, LEN, +, bit = 1, dbo., OBJECT_ID...) is
// left as written.
using System.Data;

namespace Microsoft.Data.SqlClient;

internal static class ReescritorSentencia
{
    private static readonly string[] FinDeLista =
        { "FROM", "WHERE", "INTO", "UNION", "EXCEPT", "INTERSECT", "ORDER", "GROUP", "HAVING", "FOR", "OPTION" };

    internal static List<PiezaTSql> Reescribir(List<PiezaTSql> nivel, IReadOnlyList<SqlParameter> parametros)
    {
        foreach (var p in nivel)
            if (p.Tipo == TipoPieza.Grupo) p.Hijos = Reescribir(p.Hijos, parametros);
        nivel = Funciones(nivel, parametros);
        nivel = Apply(nivel);
        nivel = ListasSelect(nivel);
        return UpdateFrom(nivel);
    }

    /// <summary>CONVERT, CAST, TRY_CONVERT, DATEADD and STUFF(... FOR XML PATH) calls at this level.</summary>
    private static List<PiezaTSql> Funciones(List<PiezaTSql> nivel, IReadOnlyList<SqlParameter> parametros)
    {
        var salida = new List<PiezaTSql>();
        for (var i = 0; i < nivel.Count; i++)
        {
            var p = nivel[i];
            var g = i + 1 < nivel.Count && nivel[i + 1].Tipo == TipoPieza.Grupo ? nivel[i + 1] : null;
            if (g is null || p.Tipo != TipoPieza.Palabra)
            {
                salida.Add(p);
                continue;
            }
            var args = LexicoTSql.Partir(g.Hijos, ",");
            List<PiezaTSql>? nuevo = p.Texto.ToUpperInvariant() switch
            {
                "CAST" => Cast(g.Hijos),
                "CONVERT" when args.Count >= 2 => Convert(args[0], args[1], parametros),
                "TRY_CONVERT" when args.Count >= 2 => TryConvert(args[0], args[1]),
                "DATEADD" when args.Count == 3 => DateAdd(args[0], args[1], args[2]),
                "STUFF" => StuffForXml(args),
                _ => null,
            };
            if (nuevo is null)
            {
                salida.Add(p);
                continue;
            }
            salida.AddRange(nuevo);
            i++;
        }
        return salida;
    }

    private static List<PiezaTSql> Cast(List<PiezaTSql> hijos)
    {
        var comoEn = hijos.FindLastIndex(h => h.Es("AS"));
        if (comoEn < 0) return new List<PiezaTSql> { PiezaTSql.Palabra("CAST"), PiezaTSql.Grupo(hijos) };
        return CastA(hijos.GetRange(0, comoEn), hijos.GetRange(comoEn + 1, hijos.Count - comoEn - 1));
    }

    private static List<PiezaTSql> CastA(List<PiezaTSql> expresion, List<PiezaTSql> tipo)
    {
        var dentro = new List<PiezaTSql>(expresion) { PiezaTSql.Palabra("AS") };
        dentro.AddRange(Tipo(tipo));
        return new List<PiezaTSql> { PiezaTSql.Palabra("CAST"), PiezaTSql.Grupo(dentro) };
    }

    /// <summary>
    /// A third CONVERT argument, the style, never reaches this method. So CONVERT(varchar,
    /// someDate, 103) gives PostgreSQL's default text form, not the format that style 103 selects
    /// in SQL Server.
    /// </summary>
    private static List<PiezaTSql> Convert(List<PiezaTSql> tipo, List<PiezaTSql> expresion, IReadOnlyList<SqlParameter> parametros)
    {
        var nombre = tipo[0].Texto.ToUpperInvariant();
        // For this conversion, SQL Server gives the bytes in the string's own encoding, which is
        // UTF-16 for nvarchar. Here the text is always encoded as UTF-8.
        if (nombre is "VARBINARY" or "BINARY" or "IMAGE")
        {
            // Text to bytes: the UTF-8 of the text.
            var texto = CastA(expresion, new List<PiezaTSql> { PiezaTSql.Palabra("text") });
            texto.Add(PiezaTSql.Simbolo(","));
            texto.Add(new PiezaTSql(TipoPieza.Cadena, "'UTF8'"));
            return new List<PiezaTSql> { PiezaTSql.Palabra("convert_to"), PiezaTSql.Grupo(texto) };
        }
        // Bytes are read back as text only when the expression is a single parameter declared as
        // binary. A binary column falls through to a plain CAST.
        if (expresion.Count == 1 && expresion[0].Tipo == TipoPieza.Parametro && EsBinario(expresion[0].Texto, parametros))
        {
            // Bytes to text: the bytes read as UTF-8.
            return new List<PiezaTSql>
            {
                PiezaTSql.Palabra("convert_from"),
                PiezaTSql.Grupo(new List<PiezaTSql> { expresion[0], PiezaTSql.Simbolo(","), new(TipoPieza.Cadena, "'UTF8'") }),
            };
        }
        return CastA(expresion, tipo);
    }

    /// <summary>
    /// Targets other than these integer types become a plain CAST. That CAST raises an error on a
    /// value it cannot convert, where TRY_CONVERT would give NULL.
    /// </summary>
    private static List<PiezaTSql> TryConvert(List<PiezaTSql> tipo, List<PiezaTSql> expresion)
        => tipo[0].Texto.ToUpperInvariant() is "INT" or "INTEGER" or "SMALLINT" or "BIGINT"
            ? new List<PiezaTSql> { PiezaTSql.Palabra("try_int"), PiezaTSql.Grupo(expresion) }
            : CastA(expresion, tipo);

    private static List<PiezaTSql>? DateAdd(List<PiezaTSql> parte, List<PiezaTSql> cantidad, List<PiezaTSql> fecha)
    {
        var unidad = parte[0].Texto.ToLowerInvariant() switch
        {
            "ss" or "s" or "second" => "second",
            "mi" or "n" or "minute" => "minute",
            "hh" or "hour" => "hour",
            "dd" or "d" or "day" => "day",
            "wk" or "ww" or "week" => "week",
            "mm" or "m" or "month" => "month",
            "yy" or "yyyy" or "year" => "year",
            _ => null,
        };
        // Parts with no entry above, such as quarter, millisecond or dayofyear, give null here, so
        // the DATEADD call stays as written.
        if (unidad is null) return null;
        var suma = new List<PiezaTSql>(fecha)
        {
            PiezaTSql.Simbolo("+"), PiezaTSql.Grupo(cantidad), PiezaTSql.Simbolo("*"),
            PiezaTSql.Palabra("interval"), new(TipoPieza.Cadena, $"'1 {unidad}'"),
        };
        return new List<PiezaTSql> { PiezaTSql.Grupo(suma) };
    }

    /// <summary>
    /// STUFF((SELECT sep + x FROM ... ORDER BY o FOR XML PATH(''), TYPE).value('.', ...), 1, n, '')
    /// is a string_agg(x, sep ORDER BY o) over the same rows.
    /// </summary>
    private static List<PiezaTSql>? StuffForXml(List<List<PiezaTSql>> args)
    {
        // The start and count arguments of STUFF are not read. The string_agg result matches what
        // STUFF gives only when the count equals the separator's length, as in STUFF(..., 1, 2,
        // '') with the separator ', '.
        if (args.Count != 4 || args[0].Count != 4 || args[0][0].Tipo != TipoPieza.Grupo || !args[0][2].Es("value"))
            return null;
        var sub = args[0][0].Hijos;
        var desde = sub.FindIndex(h => h.Es("FROM"));
        var para = sub.FindIndex(h => h.Es("FOR"));
        if (!sub[0].Es("SELECT") || desde < 0 || para < desde || sub[1].Tipo != TipoPieza.Cadena || !sub[2].EsSimbolo("+"))
            return null;
        var orden = sub.FindIndex(desde, h => h.Es("ORDER"));
        var finFrom = orden < 0 ? para : orden;

        var agregado = sub.GetRange(3, desde - 3);
        agregado.Add(PiezaTSql.Simbolo(","));
        agregado.Add(sub[1]);
        if (orden >= 0) agregado.AddRange(sub.GetRange(orden, para - orden));
        var consulta = new List<PiezaTSql> { PiezaTSql.Palabra("SELECT"), PiezaTSql.Palabra("string_agg"), PiezaTSql.Grupo(agregado) };
        consulta.AddRange(sub.GetRange(desde, finFrom - desde));
        return new List<PiezaTSql> { PiezaTSql.Grupo(consulta) };
    }

    /// <summary>CROSS APPLY is CROSS JOIN LATERAL; OUTER APPLY (...) x is LEFT JOIN LATERAL (...) x ON true.</summary>
    private static List<PiezaTSql> Apply(List<PiezaTSql> nivel)
    {
        var salida = new List<PiezaTSql>();
        for (var i = 0; i < nivel.Count; i++)
        {
            var esApply = i + 1 < nivel.Count && nivel[i + 1].Es("APPLY");
            if (esApply && nivel[i].Es("CROSS"))
            {
                salida.AddRange(new[] { PiezaTSql.Palabra("CROSS"), PiezaTSql.Palabra("JOIN"), PiezaTSql.Palabra("LATERAL") });
                i++;
            }
            else if (esApply && nivel[i].Es("OUTER"))
            {
                salida.AddRange(new[] { PiezaTSql.Palabra("LEFT"), PiezaTSql.Palabra("JOIN"), PiezaTSql.Palabra("LATERAL") });
                // The derived table, an optional AS and its alias, then the join condition.
                var fin = i + 3;
                if (fin < nivel.Count && nivel[fin].Es("AS")) fin++;
                salida.AddRange(nivel.GetRange(i + 2, Math.Min(fin + 1, nivel.Count) - (i + 2)));
                salida.Add(PiezaTSql.Palabra("ON"));
                salida.Add(PiezaTSql.Palabra("true"));
                i = fin;
            }
            else
            {
                salida.Add(nivel[i]);
            }
        }
        return salida;
    }

    /// <summary>Each SELECT list at this level: `alias = expr` items and TOP n (as LIMIT n at the end).</summary>
    private static List<PiezaTSql> ListasSelect(List<PiezaTSql> nivel)
    {
        var salida = new List<PiezaTSql>();
        string? limite = null;
        for (var i = 0; i < nivel.Count; i++)
        {
            salida.Add(nivel[i]);
            if (!nivel[i].Es("SELECT")) continue;
            var j = i + 1;
            while (j < nivel.Count && (nivel[j].Es("DISTINCT") || nivel[j].Es("ALL"))) salida.Add(nivel[j++]);
            if (j + 1 < nivel.Count && nivel[j].Es("TOP"))
            {
                limite = nivel[j + 1].Tipo == TipoPieza.Grupo ? LexicoTSql.Escribir(nivel[j + 1].Hijos) : nivel[j + 1].Texto;
                j += 2;
            }
            var fin = j;
            while (fin < nivel.Count && !nivel[fin].EsSimbolo(";") && !Array.Exists(FinDeLista, nivel[fin].Es)) fin++;
            var items = LexicoTSql.Partir(nivel.GetRange(j, fin - j), ",");
            for (var k = 0; k < items.Count; k++)
            {
                if (k > 0) salida.Add(PiezaTSql.Simbolo(","));
                salida.AddRange(Alias(items[k]));
            }
            i = fin - 1;
        }
        if (limite is not null)
        {
            var punto = salida.Count > 0 && salida[salida.Count - 1].EsSimbolo(";") ? salida.Count - 1 : salida.Count;
            salida.InsertRange(punto, new[] { PiezaTSql.Palabra("LIMIT"), PiezaTSql.Crudo(limite) });
        }
        return salida;
    }

    private static List<PiezaTSql> Alias(List<PiezaTSql> item)
    {
        if (item.Count < 3 || item[0].Tipo != TipoPieza.Palabra || !item[1].EsSimbolo("=")) return item;
        var salida = item.GetRange(2, item.Count - 2);
        salida.Add(PiezaTSql.Palabra("AS"));
        salida.Add(item[0]);
        return salida;
    }

    /// <summary>UPDATE a SET a.col = ... FROM T a WHERE ... is UPDATE T a SET col = ... WHERE ....</summary>
    private static List<PiezaTSql> UpdateFrom(List<PiezaTSql> nivel)
    {
        if (nivel.Count < 4 || !nivel[0].Es("UPDATE") || nivel[1].Tipo != TipoPieza.Palabra || !nivel[2].Es("SET"))
            return nivel;
        var alias = nivel[1].Texto;
        var desde = nivel.FindIndex(3, p => p.Es("FROM"));
        if (desde < 0 || desde + 2 >= nivel.Count || !string.Equals(nivel[desde + 2].Texto, alias, StringComparison.OrdinalIgnoreCase))
            return nivel;
        var salida = new List<PiezaTSql> { nivel[0], nivel[desde + 1], nivel[desde + 2], nivel[2] };
        var items = LexicoTSql.Partir(nivel.GetRange(3, desde - 3), ",");
        for (var k = 0; k < items.Count; k++)
        {
            if (k > 0) salida.Add(PiezaTSql.Simbolo(","));
            var item = items[k];
            var conAlias = item.Count > 2 && item[0].Es(alias) && item[1].EsSimbolo(".");
            salida.AddRange(conAlias ? item.GetRange(2, item.Count - 2) : item);
        }
        salida.AddRange(nivel.GetRange(desde + 3, nivel.Count - desde - 3));
        return salida;
    }

    /// <summary>A T-SQL type as PostgreSQL names it.</summary>
    private static List<PiezaTSql> Tipo(List<PiezaTSql> tipo)
    {
        var argumento = tipo.Count > 1 && tipo[1].Tipo == TipoPieza.Grupo ? tipo[1] : null;
        var esMax = argumento is not null && argumento.Hijos.Count == 1 && argumento.Hijos[0].Es("MAX");
        // VARCHAR or NVARCHAR with no length becomes unbounded text here. Inside CAST or CONVERT,
        // SQL Server gives such a type a length of 30 and cuts longer values.
        string? nombre = tipo[0].Texto.ToUpperInvariant() switch
        {
            "BIT" => "boolean",
            "VARCHAR" or "NVARCHAR" when esMax || argumento is null => "text",
            "NVARCHAR" => "varchar",
            "NCHAR" => "char",
            "TEXT" or "NTEXT" or "XML" => "text",
            "DATETIME" or "DATETIME2" or "SMALLDATETIME" => "timestamp",
            "VARBINARY" or "BINARY" or "IMAGE" => "bytea",
            "TINYINT" => "smallint",
            "MONEY" => "numeric(19,4)",
            "UNIQUEIDENTIFIER" => "uuid",
            "FLOAT" => "double precision",
            _ => null,
        };
        if (nombre is null) return tipo;
        var salida = new List<PiezaTSql> { PiezaTSql.Palabra(nombre) };
        if (argumento is not null && !esMax && nombre is "varchar" or "char") salida.Add(argumento);
        return salida;
    }

    private static bool EsBinario(string parametro, IReadOnlyList<SqlParameter> parametros)
        => parametros.Any(p => string.Equals(p.ParameterName.TrimStart('@'), parametro.TrimStart('@'), StringComparison.OrdinalIgnoreCase)
                               && p.SqlDbType is SqlDbType.VarBinary or SqlDbType.Binary or SqlDbType.Image);
}
