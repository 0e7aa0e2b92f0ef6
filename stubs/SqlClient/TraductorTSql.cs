// Part of the Microsoft.Data.SqlClient stand-in: rewrites the T-SQL text the code sends into
// PostgreSQL, a batch at a time. Batch statements: DECLARE @v T = expr (the expression takes
// @v's place further on), DECLARE @t TABLE + INSERT ... OUTPUT INSERTED.c INTO @t + SELECT FROM
// @t (INSERT ... RETURNING c), EXEC [@r =] proc @a = x, ... [OUTPUT] (a function call; OUTPUT
// arguments come back as result columns), IF <probe> EXEC sp_executesql N'...' (the inner
// statement: the stand-in's schema has what the probe asks for). A batch with control flow
// (BEGIN ... END, @@ROWCOUNT) is kept as a PostgreSQL function <table it inserts into>_Upsert in
// stubs/sqlserver and called with every parameter. Each statement then goes through
// ReescritorSentencia.
using System.Data;

namespace Microsoft.Data.SqlClient;

internal static class TraductorTSql
{
    private static readonly string[] Verbos = { "EXEC", "EXECUTE", "SELECT", "UPDATE", "INSERT", "DELETE" };

    /// <summary>The statement text, rewritten for PostgreSQL.</summary>
    internal static string Traducir(string sql, IReadOnlyList<SqlParameter> parametros)
    {
        var piezas = LexicoTSql.Leer(sql);
        if (piezas.Exists(p => p.Es("BEGIN") || p.Tipo == TipoPieza.Parametro && p.Texto.StartsWith("@@", StringComparison.Ordinal)))
            return LoteComoFuncion(piezas, parametros);

        var variables = new Dictionary<string, List<PiezaTSql>>(StringComparer.OrdinalIgnoreCase);
        var tablas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var salida = new List<string>();
        foreach (var cruda in LexicoTSql.Partir(piezas, ";"))
        {
            if (cruda.Count == 0) continue;
            var s = cruda;
            if (s[0].Es("IF")) s = s.SkipWhile(p => !Array.Exists(Verbos, p.Es)).ToList();
            if (s.Count == 0) continue;
            if (s[0].Es("DECLARE"))
            {
                Declarar(s, variables, tablas, parametros);
            }
            else if (s[0].Es("EXEC") || s[0].Es("EXECUTE"))
            {
                var llamada = Exec(s, variables, parametros);
                if (llamada is not null) salida.Add(llamada);
            }
            else if (!(s[0].Es("SELECT") && s.Exists(p => p.Tipo == TipoPieza.Parametro && tablas.Contains(p.Texto))))
            {
                var sentencia = OutputInserted(Sustituir(s, variables), tablas);
                salida.Add(LexicoTSql.Escribir(ReescritorSentencia.Reescribir(sentencia, parametros)));
            }
        }
        return string.Join(";\n", salida);
    }

    /// <summary>A stored-procedure call as a function call with named arguments (outputs come back as columns).</summary>
    internal static string LlamadaProcedimiento(string nombre, IReadOnlyList<SqlParameter> parametros)
        => "SELECT * FROM " + nombre + "(" + string.Join(", ", parametros
            .Where(p => p.Direction is ParameterDirection.Input)
            .Select(p => p.ParameterName.TrimStart('@') + " => @" + p.ParameterName.TrimStart('@'))) + ")";

    /// <summary>The SQL Server error number for a PostgreSQL error: a procedure called with a parameter it lacks is 8144.</summary>
    internal static int NumeroError(string sqlState, bool esProcedimiento)
        => sqlState == "42883" && esProcedimiento ? 8144 : 50000;

    private static string LoteComoFuncion(List<PiezaTSql> piezas, IReadOnlyList<SqlParameter> parametros)
    {
        var into = piezas.FindIndex(p => p.Es("INTO"));
        if (into < 0 || !piezas[into - 1].Es("INSERT"))
            throw new NotSupportedException("The SqlClient stand-in has no PostgreSQL function for this batch: " + LexicoTSql.Escribir(piezas));
        var tabla = piezas[into + 1].Es("dbo") ? piezas[into + 3].Texto : piezas[into + 1].Texto;
        return LlamadaProcedimiento(tabla + "_Upsert", parametros);
    }

    private static void Declarar(List<PiezaTSql> s, Dictionary<string, List<PiezaTSql>> variables,
        HashSet<string> tablas, IReadOnlyList<SqlParameter> parametros)
    {
        var nombre = s[1].Texto;
        if (s.Count > 2 && s[2].Es("TABLE"))
        {
            tablas.Add(nombre);
            return;
        }
        var igual = s.FindIndex(p => p.EsSimbolo("="));
        variables[nombre] = igual < 0
            ? new List<PiezaTSql> { PiezaTSql.Palabra("NULL") }
            : ReescritorSentencia.Reescribir(Sustituir(s.GetRange(igual + 1, s.Count - igual - 1), variables), parametros);
    }

    /// <summary>
    /// EXEC proc args as SELECT * FROM proc(args); EXEC @r = proc args binds @r to proc(args) for
    /// the statements after it; EXEC sp_executesql runs its inner statement.
    /// </summary>
    private static string? Exec(List<PiezaTSql> s, Dictionary<string, List<PiezaTSql>> variables, IReadOnlyList<SqlParameter> parametros)
    {
        var i = 1;
        string? destino = null;
        if (s[1].Tipo == TipoPieza.Parametro && s[2].EsSimbolo("="))
        {
            destino = s[1].Texto;
            i = 3;
        }
        var nombre = new List<PiezaTSql>();
        while (i < s.Count && (s[i].Tipo == TipoPieza.Palabra || s[i].EsSimbolo("."))) nombre.Add(s[i++]);
        var args = i < s.Count ? LexicoTSql.Partir(s.GetRange(i, s.Count - i), ",") : new List<List<PiezaTSql>>();

        if (nombre.Count == 1 && nombre[0].Es("sp_executesql"))
        {
            var interior = args[0][0].Texto;
            interior = interior.Substring(1, interior.Length - 2).Replace("''", "'");
            var valores = new Dictionary<string, List<PiezaTSql>>(StringComparer.OrdinalIgnoreCase);
            foreach (var a in args.Skip(2)) valores[a[0].Texto] = a.GetRange(2, a.Count - 2);
            var sentencia = Sustituir(LexicoTSql.Leer(interior), valores);
            return LexicoTSql.Escribir(ReescritorSentencia.Reescribir(sentencia, parametros));
        }

        var argumentos = new List<string>();
        foreach (var a in args)
        {
            if (a.Count == 0 || a[a.Count - 1].Es("OUTPUT") || a[a.Count - 1].Es("OUT")) continue;
            var conNombre = a.Count > 2 && a[0].Tipo == TipoPieza.Parametro && a[1].EsSimbolo("=");
            var valor = Sustituir(conNombre ? a.GetRange(2, a.Count - 2) : a, variables);
            var texto = LexicoTSql.Escribir(ReescritorSentencia.Reescribir(valor, parametros));
            argumentos.Add(conNombre ? a[0].Texto.TrimStart('@') + " => " + texto : texto);
        }
        var llamada = LexicoTSql.Escribir(nombre) + "(" + string.Join(", ", argumentos) + ")";
        if (destino is null) return "SELECT * FROM " + llamada;
        variables[destino] = new List<PiezaTSql> { PiezaTSql.Crudo(llamada) };
        return null;
    }

    /// <summary>INSERT ... OUTPUT INSERTED.c INTO @t VALUES ... as INSERT ... VALUES ... RETURNING c.</summary>
    private static List<PiezaTSql> OutputInserted(List<PiezaTSql> s, HashSet<string> tablas)
    {
        var output = s.FindIndex(p => p.Es("OUTPUT"));
        if (!s[0].Es("INSERT") || output < 0) return s;
        var into = s.FindIndex(output, p => p.Es("INTO"));
        var columnas = s.GetRange(output + 1, into - output - 1).Where(p => !p.Es("INSERTED") && !p.EsSimbolo(".")).ToList();
        var salida = s.GetRange(0, output);
        salida.AddRange(s.GetRange(into + 2, s.Count - into - 2));
        salida.Add(PiezaTSql.Palabra("RETURNING"));
        salida.AddRange(columnas);
        return tablas.Contains(s[into + 1].Texto) ? salida : s;
    }

    /// <summary>The pieces with each variable replaced by its expression, in parentheses.</summary>
    private static List<PiezaTSql> Sustituir(List<PiezaTSql> piezas, Dictionary<string, List<PiezaTSql>> variables)
    {
        if (variables.Count == 0) return piezas;
        var salida = new List<PiezaTSql>();
        foreach (var p in piezas)
        {
            if (p.Tipo == TipoPieza.Parametro && variables.TryGetValue(p.Texto, out var valor))
                salida.Add(PiezaTSql.Grupo(new List<PiezaTSql>(valor)));
            else if (p.Tipo == TipoPieza.Grupo)
                salida.Add(PiezaTSql.Grupo(Sustituir(p.Hijos, variables)));
            else
                salida.Add(p);
        }
        return salida;
    }
}
